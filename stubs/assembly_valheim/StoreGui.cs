// Stand-in for the game (Valheim): holds only what this project uses.
// The trader's store window: one row per available item, buy with coins from the local player's
// inventory, sell a valuable item for coins.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class StoreGui : MonoBehaviour
{
    private static StoreGui m_instance;

    public GameObject m_rootPanel;
    public Button m_buyButton;
    public Button m_sellButton;
    public RectTransform m_listRoot;
    public GameObject m_listElement;
    public TMP_Text m_coinText;
    public float m_hideDistance = 5f;
    public ItemDrop m_coinPrefab;

    private List<GameObject> m_itemList = new List<GameObject>();
    private Trader.TradeItem m_selectedItem;
    private Trader m_trader;

    public static StoreGui instance => m_instance;

    private void Awake()
    {
        m_instance = this;
        if (!m_rootPanel)
            BuildPanel();
        m_rootPanel.SetActive(false);
    }

    private void OnDestroy()
    {
        if (m_instance == this)
            m_instance = null;
    }

    /// <summary>The window as its prefab lays it out: buy/sell buttons, coin display, list and row template.</summary>
    private void BuildPanel()
    {
        m_rootPanel = new GameObject("Store", typeof(RectTransform));
        m_rootPanel.transform.SetParent(transform, false);

        GameObject coins = new GameObject("coins", typeof(RectTransform), typeof(Image));
        coins.transform.SetParent(m_rootPanel.transform, false);
        m_coinText = NewText("coins_text", coins.transform);

        m_buyButton = NewButton("BuyButton", "$store_buy");
        m_buyButton.gameObject.AddComponent<UITooltip>();
        m_buyButton.onClick.AddListener(OnBuyItem);
        m_sellButton = NewButton("SellButton", "$store_sell");
        m_sellButton.onClick.AddListener(OnSellItem);

        GameObject list = new GameObject("ItemList", typeof(RectTransform));
        list.transform.SetParent(m_rootPanel.transform, false);
        m_listRoot = list.GetComponent<RectTransform>();

        m_listElement = new GameObject("ItemElement", typeof(RectTransform), typeof(Image), typeof(Button),
            typeof(UITooltip));
        m_listElement.transform.SetParent(m_rootPanel.transform, false);
        m_listElement.SetActive(false);
        GameObject icon = new GameObject("icon", typeof(RectTransform), typeof(Image));
        icon.transform.SetParent(m_listElement.transform, false);
        NewText("name", m_listElement.transform);
        GameObject coinBackground = new GameObject("coin_bkg", typeof(RectTransform), typeof(Image));
        coinBackground.transform.SetParent(m_listElement.transform, false);
        GameObject coinIcon = new GameObject("coin icon", typeof(RectTransform), typeof(Image));
        coinIcon.transform.SetParent(coinBackground.transform, false);
        NewText("price", coinBackground.transform);
    }

    private Button NewButton(string name, string label)
    {
        GameObject button = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
        button.transform.SetParent(m_rootPanel.transform, false);
        NewText("Text", button.transform).text = label;
        return button.GetComponent<Button>();
    }

    private static TMP_Text NewText(string name, Transform parent)
    {
        GameObject text = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
        text.transform.SetParent(parent, false);
        return text.GetComponent<TMP_Text>();
    }

    /// <summary>
    /// No key or button closes this window, unlike the game's store. It hides only when the trader
    /// or player is gone, the player is dead, or the player is beyond m_hideDistance.
    /// </summary>
    public void Update()
    {
        if (!m_rootPanel.activeSelf)
            return;

        Player player = Player.m_localPlayer;
        if (!m_trader || !player || player.IsDead() ||
            Vector3.Distance(m_trader.transform.position, player.transform.position) > m_hideDistance)
        {
            Hide();
            return;
        }

        UpdateBuyButton();
        UpdateSellButton();
        m_coinText.text = GetPlayerCoins().ToString();
    }

    public void Show(Trader trader)
    {
        if (m_trader == trader && IsVisible())
            return;

        m_trader = trader;
        m_rootPanel.SetActive(true);
        FillList();
    }

    public void Hide()
    {
        m_trader = null;
        m_rootPanel.SetActive(false);
    }

    public static bool IsVisible() => m_instance && m_instance.m_rootPanel && m_instance.m_rootPanel.activeSelf;

    public void OnBuyItem() => BuySelectedItem();

    public void OnSellItem() => SellItem();

    /// <summary>Selects the row at <paramref name="index"/> of the available items.</summary>
    public void SelectItem(int index, bool center)
    {
        List<Trader.TradeItem> items = m_trader ? m_trader.GetAvailableItems() : new List<Trader.TradeItem>();
        m_selectedItem = index >= 0 && index < items.Count ? items[index] : null;
        for (int i = 0; i < m_itemList.Count; i++)
        {
            Transform selected = m_itemList[i].transform.Find("selected");
            if (selected)
                selected.gameObject.SetActive(i == index);
        }
    }

    public void BuySelectedItem()
    {
        Player player = Player.m_localPlayer;
        if (m_selectedItem == null || !player || !CanAfford(m_selectedItem))
            return;

        Inventory inventory = player.GetInventory();
        Trader.TradeItem item = m_selectedItem;
        if (!inventory.AddItem(item.m_prefab.gameObject, item.m_stack))
            return;

        if (item.m_price > 0)
            inventory.RemoveItem(m_coinPrefab.m_itemData.m_shared.m_name, item.m_price);
        m_trader.OnBought(item);
        player.ShowPickupMessage(item.m_prefab.m_itemData, item.m_stack);
        FillList();
    }

    public void SellItem()
    {
        ItemDrop.ItemData item = GetSellableItem();
        if (item == null)
            return;

        Inventory inventory = Player.m_localPlayer.GetInventory();
        int coins = item.m_shared.m_value * item.m_stack;
        inventory.RemoveItem(item.m_shared.m_name, item.m_stack);
        inventory.AddItem(m_coinPrefab.gameObject, coins);
        m_trader.OnSold();
        FillList();
    }

    /// <summary>The first item of the local player that has a value and is not coins.</summary>
    private ItemDrop.ItemData GetSellableItem()
    {
        if (!Player.m_localPlayer || !m_coinPrefab)
            return null;

        string coinName = m_coinPrefab.m_itemData.m_shared.m_name;
        foreach (ItemDrop.ItemData item in Player.m_localPlayer.GetInventory().GetAllItems())
        {
            if (item.m_shared.m_value > 0 && item.m_shared.m_name != coinName)
                return item;
        }

        return null;
    }

    private int GetPlayerCoins()
    {
        if (!Player.m_localPlayer || !m_coinPrefab)
            return 0;
        return Player.m_localPlayer.GetInventory().CountItems(m_coinPrefab.m_itemData.m_shared.m_name);
    }

    public bool CanAfford(Trader.TradeItem item)
    {
        return item.m_price <= GetPlayerCoins();
    }

    public void FillList()
    {
        foreach (GameObject row in m_itemList)
            Destroy(row);
        m_itemList.Clear();
        if (!m_trader)
            return;

        int coins = GetPlayerCoins();
        List<Trader.TradeItem> items = m_trader.GetAvailableItems();
        foreach (Trader.TradeItem item in items)
        {
            // Rows get no click listener in this stub, so only SelectItem picks a row. In the
            // game, clicking a row selects it.
            GameObject row = Instantiate(m_listElement, m_listRoot);
            row.SetActive(true);
            bool affordable = item.m_price <= coins;
            ItemDrop.ItemData data = item.m_prefab.m_itemData;

            string name = Localization.instance != null
                ? Localization.instance.Localize(data.m_shared.m_name)
                : data.m_shared.m_name;
            if (item.m_stack > 1)
                name += " x" + item.m_stack;
            TMP_Text nameText = row.transform.Find("name").GetComponent<TMP_Text>();
            nameText.text = name;
            nameText.color = affordable ? Color.white : Color.grey;

            // Only the tint is set and the icon sprite stays empty. The game's store shows the
            // item's icon here.
            Image icon = row.transform.Find("icon").GetComponent<Image>();
            icon.color = affordable ? Color.white : new Color(1f, 0f, 1f, 0f);

            row.GetComponent<UITooltip>().Set(data.m_shared.m_name, item.m_tooltip);

            TMP_Text price = Utils.FindChild(row.transform, "price").GetComponent<TMP_Text>();
            price.text = item.m_price.ToString();
            if (!affordable)
                price.color = Color.grey;

            m_itemList.Add(row);
        }

        int selected = m_selectedItem != null ? items.IndexOf(m_selectedItem) : -1;
        SelectItem(selected >= 0 ? selected : 0, false);
    }

    public void UpdateBuyButton()
    {
        UITooltip tooltip = m_buyButton.GetComponent<UITooltip>();
        if (m_selectedItem == null)
        {
            m_buyButton.interactable = false;
            tooltip.m_text = "";
            return;
        }

        bool affordable = CanAfford(m_selectedItem);
        bool room = Player.m_localPlayer.GetInventory()
            .CanAddItem(m_selectedItem.m_prefab.gameObject, m_selectedItem.m_stack);
        m_buyButton.interactable = affordable && room;
        tooltip.m_text = !affordable ? Localize("$msg_missingrequirement")
            : !room ? Localize("$inventory_full")
            : "";
    }

    public void UpdateSellButton()
    {
        m_sellButton.interactable = GetSellableItem() != null;
    }

    private static string Localize(string text) =>
        Localization.instance != null ? Localization.instance.Localize(text) : text;
}
