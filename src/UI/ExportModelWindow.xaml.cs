/*
 * Shows an export's progress in a window that any thread may update while the export runs. Every
 * public update goes through SafeUI, which runs the change on the window's dispatcher and drops
 * any exception. Once the window has closed, _suppressUiUpdates makes later calls return without
 * touching controls. The Cancel button only sets CancelRequested, so the exporting code has to
 * poll that flag itself. UpdateMessage and UpdateProgress also push a render pass; CloseAfter
 * closes the window on a timer.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Autodesk.Revit.UI;

namespace BeldeVel.UI
{
    public partial class ExportModelWindow : Window
    {
        /// <summary>
        /// Set in OnClosed; SafeUI and FlushRenderPipeline check it before doing anything.
        /// </summary>
        private bool _suppressUiUpdates;

        /// <summary>
        /// Only the Cancel button sets this, and nothing clears it.
        /// </summary>
        public bool CancelRequested { get; private set; }

        public ExportModelWindow(UIApplication uiapp)
        {
            // Runs before InitializeComponent, so it acts before the XAML content is loaded.
            WpfBootstrap.PrepareRumWindow(this);
            InitializeComponent();
            RevitWindowHelper.SetOwner(this, uiapp);
        }

        protected override void OnClosed(EventArgs e)
        {
            // Raised before the base call, so updates that arrive from the export thread after
            // this point are ignored.
            _suppressUiUpdates = true;
            base.OnClosed(e);
        }

        /// <summary>
        /// Cierre seguro desde cualquier hilo.
        /// </summary>
        public void SafeClose()
        {
            try
            {
                if (Dispatcher.CheckAccess())
                {
                    try { Close(); } catch { }
                }
                else
                {
                    // Invoke blocks the calling thread until the close has run on the UI thread.
                    Dispatcher.Invoke(() => { try { Close(); } catch { } });
                }
            }
            catch { }
        }

        private void ForceCloseButton_Click(object sender, RoutedEventArgs e)
        {
            SafeClose();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            CancelRequested = true;
            // Only the text changes here; the export keeps running until its code reads
            // CancelRequested.
            SafeUI(() => StatusText.Text = "Cancelando… (tras terminar el elemento actual)");
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left)
                return;

            try
            {
                // DragMove throws if the left button is no longer down, and the empty catch
                // absorbs that.
                DragMove();
            }
            catch { }
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        public void UpdateMessage(string text)
        {
            SafeUI(() =>
            {
                StatusText.Text = text ?? "";
                FlushRenderPipeline();
            });
        }

        /// <summary>0..1; <paramref name="etaLine"/> null o vacío oculta la línea de tiempo.</summary>
        public void UpdateProgress(double progress, string? etaLine = null)
        {
            // Clamps the input: NaN or infinity becomes 0, -0.2 becomes 0, and 1.3 becomes 1.
            double p = progress;
            if (double.IsNaN(p) || double.IsInfinity(p)) p = 0;
            if (p < 0) p = 0;
            if (p > 1) p = 1;
            SafeUI(() =>
            {
                // The XAML starts the bar as indeterminate, so the first update switches it to a
                // fixed value.
                Progress.IsIndeterminate = false;
                Progress.Value = p;
                if (ProgressPercentText != null)
                {
                    // For example, 0.456 becomes 45.6 and rounds to 46, shown as "46 %".
                    int pct = (int)Math.Round(p * 100.0);
                    if (pct < 0) pct = 0;
                    if (pct > 100) pct = 100;
                    ProgressPercentText.Text = pct + " %";
                }

                if (EtaText != null)
                {
                    // A null, empty or whitespace-only line hides the estimate and clears its
                    // text.
                    bool show = !string.IsNullOrWhiteSpace(etaLine);
                    EtaText.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
                    EtaText.Text = show ? etaLine!.Trim() : string.Empty;
                }

                FlushRenderPipeline();
            });
        }

        public void MarkDone(string text)
        {
            SafeUI(() =>
            {
                // Unlike the update methods, this does not call FlushRenderPipeline.
                StatusText.Text = text ?? "Listo.";
                Progress.IsIndeterminate = false;
                Progress.Value = 1;
                if (ProgressPercentText != null)
                    ProgressPercentText.Text = "100 %";
                if (EtaText != null)
                {
                    EtaText.Visibility = Visibility.Collapsed;
                    EtaText.Text = string.Empty;
                }
            });
        }

        /// <summary>Cierra la ventana tras <paramref name="milliseconds"/> (vuelta al hilo de UI).</summary>
        public void CloseAfter(int milliseconds)
        {
            if (milliseconds < 0)
                milliseconds = 0;
            SafeUI(() =>
            {
                // Each call gets its own timer; an interval of 0 ticks at the dispatcher's next
                // opportunity.
                var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(milliseconds) };
                t.Tick += (s, e) =>
                {
                    // Stopping on the first tick makes the timer fire only once.
                    t.Stop();
                    try
                    {
                        Close();
                    }
                    catch
                    {
                    }
                };
                t.Start();
            });
        }

        private void SafeUI(Action a)
        {
            try
            {
                if (_suppressUiUpdates)
                    return;
                // On a worker thread the call waits until the action has finished on the UI
                // thread.
                if (!Dispatcher.CheckAccess())
                    Dispatcher.Invoke(a);
                else
                    a();
            }
            catch
            {
            }
        }

        /// <summary>Tras cambiar la barra, fuerza un ciclo de layout/render; si no, WPF puede diferir el repintado.</summary>
        private void FlushRenderPipeline()
        {
            try
            {
                if (_suppressUiUpdates)
                    return;
                // The empty delegate returns only after the dispatcher reaches Render priority, so
                // queued work of higher priority runs first.
                Dispatcher.Invoke(delegate { }, DispatcherPriority.Render);
            }
            catch
            {
            }
        }
    }
}
