using System.IO;
using System;
using System.Xml;
using System.Windows;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Serialization;

namespace BrivoLin.Views.Utils
{
    /// <summary>
    /// Stores and restores the placement of a window as an xml string.
    /// </summary>
    public static class WindowPosition
    {
        // window state
        private const int SW_SHOWNORMAL = 1;
        /// <summary>
        /// Window placement show command that restore maps to normal, so a window never comes back
        /// minimized.
        /// </summary>
        private const int SW_SHOWMINIMIZED = 2;

        [DllImport("user32.dll")]
        private static extern bool SetWindowPlacement(
        IntPtr hWnd, [In] ref WINDOWPLACEMENT lpwndpl);

        [DllImport("user32.dll")]
        private static extern bool GetWindowPlacement(IntPtr hWnd,
        out WINDOWPLACEMENT lpwndpl);

        /// <summary>
        /// Encoding for the placement text; it emits no byte order mark, so GetPosition's string
        /// starts directly with the XML.
        /// </summary>
        private static Encoding encoding = new UTF8Encoding();

        // https://msdn.microsoft.com/en-us/library/6727xfek.aspx
        private static XmlSerializer serializer =
        new XmlSerializer(typeof(WINDOWPLACEMENT));

        /// <summary>
        /// Sets the location of the window based on a stored xml string.
        /// </summary>
        /// <param name="windowHandle">Must be retrieved by Interop helper,
        /// e.g.</param>
        /// <exception cref="InvalidOperationException"
        /// The generated XML could not be deserialized.
        /// </exception>
        /// <param name="placementXml">the xml string,  cannot be empty</param>
        public static void SetPosition(IntPtr windowHandle, string placementXml)
        {
            // Null or empty text, such as a first run with nothing saved, leaves the window where
            // it is.
            if (string.IsNullOrEmpty(placementXml))
            {
                return;
            }
            WINDOWPLACEMENT placement;
            byte[] xmlBytes = encoding.GetBytes(placementXml);
            try
            {
                using (MemoryStream memoryStream = new MemoryStream(xmlBytes))
                {
                    placement = (WINDOWPLACEMENT)serializer
                    .Deserialize(memoryStream);
                }

                // SetWindowPlacement needs the structure size in length, so it is always set here
                // rather than taken from the stored text.
                placement.length = Marshal.SizeOf(
                    typeof(WINDOWPLACEMENT));
                // Flags from the stored text are dropped and replaced by 0.
                placement.flags = 0;
                placement.showCmd = (placement.showCmd == SW_SHOWMINIMIZED ? SW_SHOWNORMAL : placement.showCmd);
                SetWindowPlacement(windowHandle, ref placement);
            }
            // Parse errors are not UI critical and shouldn't prevent startup.
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Gets the location of the window as an xml string.
        /// </summary>
        /// <param name="windowHandle">Must be retrieved by Interop helper,
        /// e.g.</param>
        /// <exception cref="XmlException">
        /// The generated XML could not be parsed.
        /// </exception>
        /// <returns>string containing an xml string of the location</returns>
        public static string GetPosition(IntPtr windowHandle)
        {
            WINDOWPLACEMENT placement = default(WINDOWPLACEMENT);
            // The return value is ignored; if it fails, the default, all-zero placement is
            // serialized.
            GetWindowPlacement(windowHandle, out placement);

            using (MemoryStream memoryStream = new MemoryStream())
            using (XmlWriter xmlWriter = new XmlTextWriter(
                memoryStream, Encoding.UTF8))
            {
                serializer.Serialize(xmlWriter, placement);
                byte[] xmlBytes = memoryStream.ToArray();
                return encoding.GetString(xmlBytes);
            }
        }

        /// <summary>
        /// Sets the location of a window based on a stored xml string
        /// </summary>
        /// <param name="window">The window. A window extension</param>
        /// <param name="placementXml">the xml string</param>
        /// <exception cref="InvalidOperationException"
        /// The generated XML could not be deserialized.
        /// </exception>
        public static void SetPosition(this Window window, string placementXml)
        {
            // Needs the window's handle, which exists only once the window is shown or its handle
            // has been created.
            SetPosition((new WindowInteropHelper(window)).Handle, placementXml);
        }

        /// <summary>
        /// Gets the string of xml text of the current location of the window
        /// </summary>
        /// <param name="window">The window. A window extension</param>
        /// <exception cref="XmlException">
        /// The generated XML could not be parsed.
        /// </exception>
        /// <returns>string the xml text</returns>
        public static string GetPosition(this Window window)
        {
            return GetPosition((new WindowInteropHelper(window)).Handle);
        }
    }
}
