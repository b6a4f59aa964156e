// Stand-in for the game (Valheim): holds only what this project uses.
using System.Collections.Generic;
using UnityEngine;

public static class Utils
{
    public enum IterativeSearchType
    {
        DepthFirst,
        BreadthFirst
    }

    /// <summary>The prefab's name of an object: its name up to the first '(' or space ("Dverger(Clone)" → "Dverger").</summary>
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int end = name.IndexOfAny(new[] { '(', ' ' });
        return end >= 0 ? name.Substring(0, end) : name;
    }

    /// <summary>The first descendant of aParent (not aParent itself) named aName, or null.</summary>
    public static Transform FindChild(Transform aParent, string aName,
        IterativeSearchType searchType = IterativeSearchType.DepthFirst)
    {
        if (aParent == null) return null;
        if (searchType == IterativeSearchType.DepthFirst)
        {
            for (int i = 0; i < aParent.childCount; i++)
            {
                Transform child = aParent.GetChild(i);
                if (child.name == aName) return child;
                Transform found = FindChild(child, aName, searchType);
                if (found != null) return found;
            }

            return null;
        }

        var queue = new Queue<Transform>();
        queue.Enqueue(aParent);
        while (queue.Count > 0)
        {
            Transform current = queue.Dequeue();
            for (int i = 0; i < current.childCount; i++)
            {
                Transform child = current.GetChild(i);
                if (child.name == aName) return child;
                queue.Enqueue(child);
            }
        }

        return null;
    }
}
