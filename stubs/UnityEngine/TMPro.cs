// Stand-in for part of TextMeshPro (TMPro.TMP_Text, TextMeshProUGUI, TextMeshPro), written for HeimToolz's tests;
// not TextMeshPro's code.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : Graphic
    {
        internal string m_text = "";
        internal float m_fontSize = 36f;
        internal bool m_isRichText = true;

        public virtual string text
        {
            get => m_text;
            set => m_text = value ?? "";
        }

        public float fontSize
        {
            get => m_fontSize;
            set => m_fontSize = value;
        }

        public bool richText
        {
            get => m_isRichText;
            set => m_isRichText = value;
        }

        public void SetText(string sourceText) => text = sourceText;
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TextMeshPro : TMP_Text
    {
    }
}
