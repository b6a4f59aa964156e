// Stand-in for the game (Valheim): holds only what this project uses.
// The inventory screen: shown or hidden, with the crafting panel ("root/Crafting" with its
// background "Bkg" and title "topic") as its prefab lays it out, and the container it shows.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class InventoryGui : MonoBehaviour
{
    private static InventoryGui m_instance;

    public RectTransform m_crafting;

    private bool m_visible;
    private Container m_currentContainer;

    public static InventoryGui instance => m_instance;

    private void Awake()
    {
        m_instance = this;
        if (!m_crafting)
            BuildCraftingPanel();
    }

    private void OnDestroy()
    {
        if (m_instance == this)
            m_instance = null;
    }

    private void BuildCraftingPanel()
    {
        GameObject root = new GameObject("root", typeof(RectTransform));
        root.transform.SetParent(transform, false);
        GameObject crafting = new GameObject("Crafting", typeof(RectTransform));
        crafting.transform.SetParent(root.transform, false);
        m_crafting = crafting.GetComponent<RectTransform>();

        GameObject background = new GameObject("Bkg", typeof(RectTransform), typeof(Image));
        background.transform.SetParent(crafting.transform, false);
        GameObject topic = new GameObject("topic", typeof(RectTransform), typeof(TextMeshProUGUI));
        topic.transform.SetParent(crafting.transform, false);
        GameObject craftButton = new GameObject("CraftButton", typeof(RectTransform), typeof(Image), typeof(Button));
        craftButton.transform.SetParent(crafting.transform, false);
    }

    public static bool IsVisible() => m_instance && m_instance.m_visible;

    public void Show(Container container)
    {
        m_currentContainer = container;
        m_visible = true;
    }

    public void Hide()
    {
        m_currentContainer = null;
        m_visible = false;
    }
}
