using System;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace HexDvergrAllies.Assets
{
    /// <summary>
    /// Loads bundled sprites at runtime from embedded PNG resources.
    /// </summary>
    internal static class AssetHelper
    {
        /// <summary>
        /// Custom Dvergr portrait sprite.
        /// </summary>
        internal static Sprite DvergrPortrait { get; private set; }

        /// <summary>
        /// Loads all bundled sprite assets.
        /// </summary>
        internal static void Initialize()
        {
            // The name is default namespace, folder and file name, and must match the embedded
            // resource exactly.
            DvergrPortrait = LoadSprite("HexDvergrAllies.Assets.DvergrPortrait.png");
        }

        /// <summary>
        /// Loads an embedded PNG resource as a Unity sprite.
        /// </summary>
        /// <param name="resourceName">Fully qualified embedded resource name.</param>
        /// <returns>The loaded sprite, or null if loading fails.</returns>
        private static Sprite LoadSprite(string resourceName)
        {
            using (Stream stream = typeof(AssetHelper).Assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    Plugin.Log.LogError($"[AssetHelper] Embedded resource not found: {resourceName}");
                    return null;
                }

                using (MemoryStream memoryStream = new MemoryStream())
                {
                    stream.CopyTo(memoryStream);

                    // The 2x2 size is only a placeholder; LoadImage resizes the texture to the
                    // decoded image.
                    Texture2D texture = new Texture2D(2, 2);

                    // ImageConversion is resolved by reflection at runtime. If the type or method
                    // is missing, the error is logged and null is returned.
                    Type imageConversionType = Type.GetType(
                        "UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");

                    if (imageConversionType == null)
                    {
                        Plugin.Log.LogError("[AssetHelper] Unity ImageConversion type not found.");
                        // Every failure path destroys the texture, so none is left behind.
                        UnityEngine.Object.Destroy(texture);
                        return null;
                    }

                    MethodInfo loadImageMethod = AccessTools.Method(
                        imageConversionType,
                        "LoadImage",
                        new[] { typeof(Texture2D), typeof(byte[]) });

                    if (loadImageMethod == null)
                    {
                        Plugin.Log.LogError("[AssetHelper] ImageConversion.LoadImage method not found.");
                        UnityEngine.Object.Destroy(texture);
                        return null;
                    }

                    try
                    {
                        // Invoke wraps errors from LoadImage in an exception, which the catch
                        // below logs.
                        bool success = (bool)loadImageMethod.Invoke(
                            null,
                            new object[] { texture, memoryStream.ToArray() });

                        if (!success)
                        {
                            Plugin.Log.LogError($"[AssetHelper] Failed to decode image: {resourceName}");
                            UnityEngine.Object.Destroy(texture);
                            return null;
                        }
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogError($"[AssetHelper] Error loading image: {e}");
                        UnityEngine.Object.Destroy(texture);
                        return null;
                    }

                    texture.name = "HexDvergr_DvergrPortrait";

                    // The sprite covers the full decoded image, with its pivot at the centre.
                    Sprite sprite = Sprite.Create(
                        texture,
                        new Rect(0f, 0f, texture.width, texture.height),
                        new Vector2(0.5f, 0.5f));

                    Plugin.Log.LogInfo($"[AssetHelper] Loaded sprite: {resourceName}");
                    return sprite;
                }
            }
        }
    }
}
