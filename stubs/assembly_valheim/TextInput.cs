// Stand-in for the game (Valheim): holds only what this project uses.
// The text entry dialog: it asks a TextReceiver's text, lets the player edit it, and hands the
// entered text back on Enter.
using UnityEngine;

public class TextInput : MonoBehaviour
{
    private static TextInput m_instance;

    private TextReceiver m_queuedSign;
    private bool m_visible;
    private string m_topic = "";
    private int m_charLimit;

    /// <summary>The text in the input field.</summary>
    public string m_text = "";

    public static TextInput instance => m_instance;

    private void Awake()
    {
        m_instance = this;
    }

    private void OnDestroy()
    {
        if (m_instance == this)
            m_instance = null;
    }

    public static bool IsVisible() => m_instance && m_instance.m_visible;

    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        Show(topic, sign.GetText(), charLimit);
    }

    private void Show(string topic, string text, int charLimit)
    {
        m_topic = Localization.instance != null ? Localization.instance.Localize(topic) : topic;
        m_text = text ?? "";
        m_charLimit = charLimit;
        m_visible = true;
    }

    /// <summary>Enter: the receiver gets the field's text (cut to the limit) and the dialog closes.</summary>
    public void OnEnter()
    {
        string text = m_text ?? "";
        if (m_charLimit > 0 && text.Length > m_charLimit)
            text = text.Substring(0, m_charLimit);
        TextReceiver sign = m_queuedSign;
        Hide();
        sign?.SetText(text);
    }

    public void Hide()
    {
        m_visible = false;
        m_queuedSign = null;
    }
}

public interface TextReceiver
{
    string GetText();

    void SetText(string text);
}
