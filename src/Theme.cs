/*
 * Holds the shared dark colour palette and finds a window icon once per process. AppIcon.ApplyTo
 * asks CreateFormIcon for a copy of the cached icon. LoadCachedIcon fills the cache from the first
 * of three sources that yields an icon: the executable's associated icon, an .ico file in the
 * application base folder, and then an embedded resource. Every loader swallows its own errors and
 * returns null, so a failure only moves the search on to the next source.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace c_shell
{
    /// <summary>
    /// Fixed colours read by the forms; as static readonly fields they are set once, when the class
    /// is first used.
    /// </summary>
    public static class Theme
    {
        public static readonly Color Window = Color.FromArgb(18, 22, 26);
        public static readonly Color MenuBack = Color.FromArgb(24, 28, 34);
        public static readonly Color Panel = Color.FromArgb(31, 36, 42);
        public static readonly Color Panel2 = Color.FromArgb(38, 44, 52);
        public static readonly Color Panel3 = Color.FromArgb(26, 31, 36);
        public static readonly Color Terminal = Color.FromArgb(4, 7, 10);
        public static readonly Color SelectedBack = Color.FromArgb(52, 62, 72);
        public static readonly Color Border = Color.FromArgb(70, 82, 92);
        public static readonly Color SeparatorLight = Color.FromArgb(95, 110, 120);
        public static readonly Color Accent = Color.FromArgb(74, 201, 155);
        public static readonly Color Warning = Color.FromArgb(255, 200, 90);
        public static readonly Color Danger = Color.FromArgb(90, 58, 58);
        public static readonly Color Text = Color.FromArgb(220, 232, 226);
        public static readonly Color MenuText = Color.WhiteSmoke;
        public static readonly Color Muted = Color.FromArgb(150, 165, 168);
        public static readonly Color DisabledText = Color.FromArgb(125, 135, 140);
    }

    internal static class AppIcon
    {
        /// <summary>
        /// Shared by every form. The first loader that succeeds sets it, and later calls return it
        /// without touching files again.
        /// </summary>
        private static Icon cachedIcon;

        /// <summary>
        /// A null form is ignored and any exception is swallowed, so the icon is never a reason for
        /// a form to fail.
        /// </summary>
        public static void ApplyTo(Form form)
        {
            if (form == null)
                return;

            try
            {
                Icon icon = CreateFormIcon();
                if (icon != null)
                    form.Icon = icon;
            }
            catch
            {
                // Optional branding. Busy or missing icon files must not prevent startup.
            }
        }

        /// <summary>
        /// Hands out a clone so each form owns its own icon instance, and disposing one form's icon
        /// leaves the cached one intact. If cloning throws, the shared instance is returned
        /// instead.
        /// </summary>
        public static Icon CreateFormIcon()
        {
            Icon icon = LoadCachedIcon();
            if (icon == null)
                return null;

            try
            {
                return (Icon)icon.Clone();
            }
            catch
            {
                return icon;
            }
        }

        /// <summary>
        /// The system default icon at the end is returned but not stored in cachedIcon, so later
        /// calls try all three loaders again until one succeeds.
        /// </summary>
        private static Icon LoadCachedIcon()
        {
            if (cachedIcon != null)
                return cachedIcon;

            cachedIcon = TryLoadFromExecutable();
            if (cachedIcon != null)
                return cachedIcon;

            cachedIcon = TryLoadFromOutputFolder();
            if (cachedIcon != null)
                return cachedIcon;

            cachedIcon = TryLoadFromEmbeddedResource();
            if (cachedIcon != null)
                return cachedIcon;

            return SystemIcons.Application;
        }

        private static Icon TryLoadFromExecutable()
        {
            try
            {
                string exePath = Application.ExecutablePath;
                if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
                    return null;

                // Takes the icon associated with the running executable file and returns a clone
                // of it.
                Icon icon = Icon.ExtractAssociatedIcon(exePath);
                return icon == null ? null : (Icon)icon.Clone();
            }
            catch
            {
                return null;
            }
        }

        private static Icon TryLoadFromOutputFolder()
        {
            try
            {
                // Looks for a fixed icon file name next to the application; a file that exists but
                // cannot be read ends in null through the catch.
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CybScan.ico");
                if (File.Exists(path))
                    return new Icon(path);
            }
            catch
            {
            }

            return null;
        }

        private static Icon TryLoadFromEmbeddedResource()
        {
            try
            {
                Assembly asm = typeof(AppIcon).Assembly;
                foreach (string name in asm.GetManifestResourceNames())
                {
                    // Accepts a resource whose name ends in the file name after a dot, as
                    // namespace-qualified resource names do, or that is exactly the bare file
                    // name, in either letter case.
                    if (name.EndsWith(".CybScan.ico", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(name, "CybScan.ico", StringComparison.OrdinalIgnoreCase))
                    {
                        // The stream is disposed when the block is left, including when it is left
                        // through the return.
                        using (Stream stream = asm.GetManifestResourceStream(name))
                        {
                            if (stream != null)
                                return new Icon(stream);
                        }
                    }
                }
            }
            catch
            {
            }

            // Reached when no resource name matches or when loading throws.
            return null;
        }
    }
}
