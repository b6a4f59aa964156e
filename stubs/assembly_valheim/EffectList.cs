// Stand-in for the game (Valheim): holds only what this project uses.
// A list of effect prefabs (sounds, particles) that Create spawns at a place.
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null)
    {
        var created = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (effect == null || !effect.m_enabled || !effect.m_prefab) continue;
            GameObject go = UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (effect.m_attach && baseParent) go.transform.SetParent(baseParent);
            created.Add(go);
        }

        return created.ToArray();
    }
}
