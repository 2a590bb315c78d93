// Stand-in for the Windows Phone 7 platform: the small parts of its class library that .NET names otherwise
// (System.Net.HttpUtility, System.Xml.XmlXapResolver), and one real type of each namespace that the app
// names only in a using.
using System.IO;
using System.Windows;

namespace System.Net
{
    public static class HttpUtility
    {
        public static string HtmlEncode(string html) { return WebUtility.HtmlEncode(html); }
    }
}

namespace System.Xml
{
    // Resolves relative names against the app's install folder (where WMAppManifest.xml is copied).
    public class XmlXapResolver : XmlUrlResolver
    {
        public override Uri ResolveUri(Uri baseUri, string relativeUri)
        {
            string folder = Path.GetDirectoryName(Application.Current.GetType().Assembly.Location);
            return new Uri(Path.Combine(folder, relativeUri));
        }
    }
}

namespace System.Windows.Ink
{
    /// <summary>
    /// Empty here, unlike the platform's Stroke, which carries stylus points and drawing
    /// attributes.
    /// </summary>
    public sealed class Stroke : DependencyObject { }
}

namespace System.Windows.Documents
{
    public sealed class Run : DependencyObject
    {
        public string Text { get; set; }
    }
}

namespace System.Windows.Shapes
{
    public sealed class Rectangle : FrameworkElement { }
}
