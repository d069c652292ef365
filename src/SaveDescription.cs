/*
 * Holds what a save/load menu shows for one save: a timestamp, a title, a detail line, an icon id
 * and an optional icon texture. Capture fills the icon by rendering a camera. Record and Restore
 * write and read the fields in one fixed order: timestamp, three strings, an icon flag, then
 * width, height, byte count and raw bytes. Because this is a struct, copies share the same icon
 * object. Dispose destroys that icon.
 */
using System;
using System.IO;
using UnityEngine;

namespace UnityExtensions.Save
{
    /// <summary>
    /// Title, time and icon of a save, shown in the save/load menu.
    /// </summary>
    public struct SaveDescription : IDisposable
    {
        public DateTime timestamp;
        public string title;
        public string detail;
        public string staticIconId;
        public Texture2D icon;

        /// <summary>
        /// Render the camera into a new icon of the given size.
        /// </summary>
        public void Capture(Camera camera, int width, int height, bool mipChain)
        {
            var renderTexture = RenderTexture.GetTemporary(width, height, 24);
            // The camera's current target and the active render texture are saved here and put
            // back afterwards. Without that, the camera would keep drawing into the temporary
            // texture after it is released.
            var targetTexture = camera.targetTexture;
            var activeTexture = RenderTexture.active;

            camera.targetTexture = renderTexture;
            camera.Render();
            // ReadPixels copies from RenderTexture.active, so the render target has to be made
            // active before the copy.
            RenderTexture.active = renderTexture;
            icon = new Texture2D(width, height, TextureFormat.RGB24, mipChain);
            icon.ReadPixels(new Rect(0, 0, width, height), 0, 0);
            icon.Apply();

            camera.targetTexture = targetTexture;
            RenderTexture.active = activeTexture;
            RenderTexture.ReleaseTemporary(renderTexture);
        }

        public void Dispose()
        {
            if (icon != null) UnityEngine.Object.Destroy(icon);
            // Clearing the field makes a second Dispose do nothing.
            icon = null;
        }

        internal void Record(BinaryWriter writer)
        {
            // ToBinary keeps the DateTime's Kind, so a local time comes back as local.
            writer.Write(timestamp.ToBinary());
            // A null string is written as "", so after a round trip it reads back as "" rather
            // than null.
            writer.Write(title ?? "");
            writer.Write(detail ?? "");
            writer.Write(staticIconId ?? "");
            // The flag tells Restore whether icon data follows.
            writer.Write(icon != null);
            if (icon != null)
            {
                byte[] data = icon.GetRawTextureData();
                writer.Write(icon.width);
                writer.Write(icon.height);
                // The byte count is written so that Restore can read exactly the icon's bytes
                // back.
                writer.Write(data.Length);
                writer.Write(data);
            }
        }

        /// <summary>
        /// Must be called on the game thread, since it creates the icon.
        /// </summary>
        internal void Restore(BinaryReader reader)
        {
            timestamp = DateTime.FromBinary(reader.ReadInt64());
            title = reader.ReadString();
            detail = reader.ReadString();
            staticIconId = reader.ReadString();
            if (reader.ReadBoolean())
            {
                // C# evaluates arguments left to right, so width is read before height, matching
                // the order Record wrote them. Restored icons are always RGB24 with no mip chain.
                icon = new Texture2D(reader.ReadInt32(), reader.ReadInt32(), TextureFormat.RGB24, false);
                icon.LoadRawTextureData(reader.ReadBytes(reader.ReadInt32()));
                icon.Apply();
            }
        }
    }
}
