// Stand-in for the game (Valheim): holds only what this project uses.
// The popup host: a stack of popups, the topmost one shown; a Yes/No popup calls back on its
// buttons.
using System.Collections.Generic;
using UnityEngine;

public class UnifiedPopup : MonoBehaviour
{
    private static UnifiedPopup instance;

    private readonly Stack<PopupBase> popupStack = new Stack<PopupBase>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    public static bool IsAvailable() => instance;

    public static bool IsVisible() => IsAvailable() && instance.popupStack.Count > 0;

    public static void Push(PopupBase popup)
    {
        instance.popupStack.Push(popup);
    }

    public static void Pop()
    {
        if (IsAvailable() && instance.popupStack.Count > 0)
            instance.popupStack.Pop();
    }

    /// <summary>The topmost popup, or null when none is shown.</summary>
    public static PopupBase Peek() =>
        IsAvailable() && instance.popupStack.Count > 0 ? instance.popupStack.Peek() : null;

    /// <summary>The game hands the keyboard/gamepad focus to the topmost popup's buttons.</summary>
    public static void SetFocus()
    {
    }
}

public delegate void PopupButtonCallback();

public abstract class PopupBase
{
    public string headerText;
    public string bodyText;
}

public class YesNoPopup : PopupBase
{
    public readonly PopupButtonCallback yesCallback;
    public readonly PopupButtonCallback noCallback;

    public YesNoPopup(string header, string text, PopupButtonCallback yesCallback, PopupButtonCallback noCallback,
        bool localizeText = true, bool localizeHeader = true)
    {
        headerText = localizeHeader && Localization.instance != null ? Localization.instance.Localize(header) : header;
        bodyText = localizeText && Localization.instance != null ? Localization.instance.Localize(text) : text;
        this.yesCallback = yesCallback;
        this.noCallback = noCallback;
    }

    /// <summary>The Yes button.</summary>
    public void OnYes() => yesCallback?.Invoke();

    /// <summary>The No button.</summary>
    public void OnNo() => noCallback?.Invoke();
}
