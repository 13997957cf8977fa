// Stand-in for uGUI's Graphic and Image (UnityEngine.UI): components that keep their colour, raycast target and
// sprite. Nothing is drawn.
namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
    }
}
