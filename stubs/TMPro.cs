// Stand-in for TextMeshPro: a text component holding the members the plug-in reads and sets. It draws nothing.
namespace TMPro
{
    public class TMP_FontAsset : UnityEngine.ScriptableObject { }

    public class TMP_Text : UnityEngine.MonoBehaviour
    {
        public string text = "";
        public TMP_FontAsset font;
        public UnityEngine.Color color = UnityEngine.Color.white;
        public float fontSize = 36f;
        public bool enableAutoSizing, enableWordWrapping = true;
    }

    public class TextMeshPro : TMP_Text { }
}
