using UnityEngine;

namespace RuneFoxMods
{
    public static class Utils
    {
        // Depth-first search of root and everything below it; null when no transform has that name.
        public static Transform FindChildInTree(Transform root, string name)
        {
            // Preorder: the first match wins, so a later duplicate name is never returned.
            if (root.name == name) return root;
            for (int i = 0; i < root.childCount; i++)
            {
                var found = FindChildInTree(root.GetChild(i), name);
                if (found != null) return found;
            }
            return null;
        }

        public static string RemoveCloneNaming(string name)
        {
            // Only one trailing "(Clone)" goes: "a(Clone)(Clone)" gives "a(Clone)".
            return name.EndsWith("(Clone)") ? name.Substring(0, name.Length - "(Clone)".Length) : name;
        }
    }
}
