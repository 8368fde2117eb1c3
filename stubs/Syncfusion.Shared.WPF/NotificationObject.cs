// Stand-in for Syncfusion.Shared.WPF (not served by any registry here): the property-changed base class
// with the expression form of RaisePropertyChanged the suite calls.
using System;
using System.ComponentModel;
using System.Linq.Expressions;

namespace Syncfusion.Windows.Shared
{
    public class NotificationObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected void RaisePropertyChanged(string propertyName) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        protected void RaisePropertyChanged<T>(Expression<Func<T>> propertyExpression) =>
            RaisePropertyChanged(((MemberExpression)propertyExpression.Body).Member.Name);
    }
}
