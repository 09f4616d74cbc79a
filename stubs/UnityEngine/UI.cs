// Stand-in for the Unity engine's UI (UnityEngine.UI): the image and text the scripts write to.
namespace UnityEngine.UI
{
    public class RawImage
    {
        public Texture texture;

        // Nothing to redraw: there is no screen.
        public void SetAllDirty() { }
    }

    public class Text
    {
        public string text;
    }
}
