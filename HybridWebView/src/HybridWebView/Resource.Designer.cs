#pragma warning disable 1591

namespace HybridWebView {
	public class Resource : _Microsoft.Android.Resource.Designer.Resource {
		
		public Resource() {
		}
	}
}
#pragma warning restore 1591
