// Stand-in for the game (Valheim): holds only what this project uses.
// The map: a list of pins, and whether the large map is open.
using System.Collections.Generic;
using UnityEngine;

public class Minimap : MonoBehaviour
{
    public enum MapMode
    {
        None,
        Small,
        Large
    }

    public enum PinType
    {
        Icon3 = 3,
        Ping = 12
    }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
    }

    private static Minimap m_instance;

    private readonly List<PinData> m_pins = new List<PinData>();
    private bool m_pinUpdateRequired;
    private MapMode m_mode = MapMode.Small;

    public static Minimap instance => m_instance;

    private void Awake()
    {
        m_instance = this;
    }

    private void OnDestroy()
    {
        if (m_instance == this)
            m_instance = null;
    }

    private void Update()
    {
        if (m_pinUpdateRequired)
        {
            m_pinUpdateRequired = false;
            UpdatePins();
        }
    }

    public static bool IsOpen() => m_instance && m_instance.m_mode == MapMode.Large;

    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked)
    {
        PinData pin = new PinData
        {
            m_name = name,
            m_type = type,
            m_pos = pos,
            m_save = save,
            m_checked = isChecked
        };
        m_pins.Add(pin);
        m_pinUpdateRequired = true;
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        m_pins.Remove(pin);
        m_pinUpdateRequired = true;
    }

    /// <summary>The game redraws its pin markers here; the stand-in has none to draw.</summary>
    private void UpdatePins()
    {
    }
}
