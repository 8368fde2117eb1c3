/*
 * A ViewCell that adds a bindable, one-way ParentContext property that can hold any object and
 * defaults to null.
 */
namespace DrariTec.Utilities
{
	public class DeviceViewCell : ViewCell
	{
		public DeviceViewCell()
		{

		}

        public static readonly BindableProperty ParentContextProperty =
            BindableProperty.Create("ParentContext", typeof(object), typeof(DeviceViewCell), null, BindingMode.OneWay, null,
            OnParentContextPropertyChanged);

        public object ParentContext
        {
            get { return GetValue(ParentContextProperty); }
            set { SetValue(ParentContextProperty, value); }
        }

        /// <summary>
        /// For a new non-null value, this assigns the value back to the same property. The as-cast
        /// assumes the bindable is a DeviceViewCell.
        /// </summary>
        private static void OnParentContextPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if ((newValue != oldValue) && (newValue != null))
            {
                (bindable as DeviceViewCell).ParentContext = newValue;
            }
        }
    }
}
