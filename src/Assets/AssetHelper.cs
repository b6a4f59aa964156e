/*
 * Loads an embedded image resource from this assembly into a Unity sprite, and returns null after
 * logging an error when the resource, the image-decoding API or the decode fails. The resource
 * bytes are copied into memory and decoded into a new texture through ImageConversion.LoadImage,
 * which is found by reflection. The texture is then wrapped in a sprite that covers all of it and
 * has a centred pivot. Each failure path after the texture is created destroys it, so no empty
 * texture is left behind.
 */
using System;
using System.IO;
using System.Reflection;
using HarmonyLib;
using HexDvergrAllies.Core;
using UnityEngine;
using Object = UnityEngine.Object;

namespace HexDvergrAllies.Assets;

internal static partial class AssetHelper
{
    private static Sprite LoadSprite(
        string resourceName)
    {
        using (Stream stream =
               typeof(AssetHelper)
                   .Assembly
                   .GetManifestResourceStream(resourceName))
        {
            if (stream == null)
            {
                HexLog.LogError(
                    $"[AssetHelper] Embedded resource not found: " +
                    $"{resourceName}");

                return null;
            }

            using (MemoryStream memoryStream = new MemoryStream())
            {
                stream.CopyTo(memoryStream);

                // The 2x2 size is only a placeholder, because LoadImage resizes the texture to the
                // decoded image's dimensions.
                Texture2D texture =
                    new Texture2D(2, 2);

                // The type is resolved by its assembly-qualified name at run time, so a missing
                // module gives null and is handled below instead of failing at load.
                Type imageConversionType =
                    Type.GetType(
                        "UnityEngine.ImageConversion, " +
                        "UnityEngine.ImageConversionModule");

                if (imageConversionType == null)
                {
                    HexLog.LogError(
                        "[AssetHelper] Unity ImageConversion type not found.");

                    Object.Destroy(texture);

                    return null;
                }

                MethodInfo loadImage =
                    AccessTools.Method(
                        imageConversionType,
                        "LoadImage",
                        new[]
                        {
                            typeof(Texture2D),
                            typeof(byte[])
                        });

                if (loadImage == null)
                {
                    HexLog.LogError(
                        "[AssetHelper] ImageConversion.LoadImage " +
                        "method not found.");

                    Object.Destroy(texture);

                    return null;
                }

                try
                {
                    // LoadImage is static, so the instance argument is null; its bool result
                    // reports whether the bytes decoded into the texture.
                    if (!(bool)loadImage.Invoke(
                            null,
                            new object[]
                            {
                                texture,
                                memoryStream.ToArray()
                            }))
                    {
                        HexLog.LogError(
                            $"[AssetHelper] Failed to decode image: " +
                            $"{resourceName}");

                        Object.Destroy(texture);

                        return null;
                    }
                }
                catch (Exception exception)
                {
                    HexLog.LogError(
                        $"[AssetHelper] Error loading image: {exception}");

                    Object.Destroy(texture);

                    return null;
                }

                // Every sprite loaded here gives its texture this same name, whatever resourceName
                // was.
                texture.name = "HexDvergr_DvergrPortrait";

                // The rect spans the whole decoded image, for example 0,0,256,256 for a 256x256
                // image, and the pivot (0.5, 0.5) puts the origin at its centre.
                Sprite sprite = Sprite.Create(
                    texture,
                    new Rect(
                        0,
                        0,
                        texture.width,
                        texture.height),
                    new Vector2(
                        0.5f,
                        0.5f));

                HexLog.LogInfo(
                    $"[AssetHelper] Loaded sprite: {resourceName}");

                return sprite;
            }
        }
    }
}
