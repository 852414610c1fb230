/*
 * Shows a small fixed tool-window form holding one progress bar that stays on top and opens
 * centred on screen. A static constructor runs an application initializer once, before the first
 * instance. Each instance then runs a runtime preparation step and builds its controls, reading
 * names, the caption and the icon through static helpers keyed by numbers.
 */
namespace MessageBoxUi
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Resources;
    using System.Runtime.CompilerServices;
    using System.Windows.Forms;

    internal partial class ProgressForm : Form
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ProgressForm()
        {
            // This runs before InitializeComponent, which calls the string and type-handle
            // helpers.
            Bootstrap();
            PrepareForm(this);
            this.InitializeComponent();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void Dispose(bool disposing)
        {
            // A null components container would throw inside DisposeContainer's cast-and-dispose,
            // so it is skipped.
            if (disposing && this.components != null)
            {
                DisposeContainer(this.components);
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The client area is 123 by 10 pixels and the bar fills it, starting at 65 of the default
        /// maximum of 100.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void InitializeComponent()
        {
            ResourceManager manager = new ResourceManager(Type.GetTypeFromHandle(GetTypeHandle(0x200006A)));
            this.progressBar1 = new ProgressBar();
            base.SuspendLayout();
            this.progressBar1.Dock = DockStyle.Fill;
            this.progressBar1.Location = new Point(0, 0);
            this.progressBar1.Name = (string) LoadString(0x3674);
            this.progressBar1.Size = new Size(0x7b, 10);
            this.progressBar1.TabIndex = 0;
            this.progressBar1.Value = 0x41;
            this.AutoScaleBaseSize = new Size(5, 13);
            base.ClientSize = new Size(0x7b, 10);
            this.Controls.Add(this.progressBar1);
            this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
            this.Icon = (Icon) manager.GetObject((string) LoadString(0x3690));
            base.Name = (string) LoadString(0x36A8);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = (string) LoadString(0x36C2);
            this.TopMost = true;
            base.ResumeLayout(false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static ProgressForm()
        {
            InitializeStatics();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Bootstrap()
        {
            Startup.ModuleInitializer.PrepareRuntime();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void DisposeContainer(object e)
        {
            ((Container) e).Dispose();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static RuntimeTypeHandle GetTypeHandle(int token)
        {
            return Tokens.MetadataResolver.GetTypeHandle(token);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object LoadString(int e)
        {
            // The result is an object, so each caller casts it to string.
            return CryptoHelpers.ByteArrayOps.GetString(e);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void InitializeStatics()
        {
            global::Bootstrap.AppInitializer.Initialize();
        }

        private System.ComponentModel.Container components;
        public System.Windows.Forms.ProgressBar progressBar1;
    }
}
