// Stand-in for System.Web.UI.HtmlControls.HtmlVideo (.NET 4.5), which Mono's System.Web lacks:
// the server control of a <video> element, used in markup through the tag prefix Web.config registers.
namespace System.Web.UI.HtmlControls
{
    public class HtmlVideo : HtmlContainerControl
    {
        public HtmlVideo()
            : base("video")
        {
        }
    }
}
