// Stand-in for uGUI's Graphic and Image (UnityEngine.UI): components that keep their colour and raycast target.
// Nothing is drawn.
namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public class Image : Graphic { }
}
