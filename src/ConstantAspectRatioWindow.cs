using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace StyleViewKeypad
{
    /// <summary>
    /// A window that keeps its width-to-height ratio while the user drags a border,
    /// and never gets smaller than its minimum size
    /// </summary>
    public class ConstantAspectRatioWindow : Window
    {
        private double _aspectRatio = 1;

        protected void SetAspectRatio(double aspectRatio)
        {
            _aspectRatio = aspectRatio;
        }

        protected void SetMinimumSize(int width, int height)
        {
            this.MinWidth = width;
            this.MinHeight = height;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            HwndSource source = PresentationSource.FromVisual(this) as HwndSource;

            if (source != null)
            {
                source.AddHook(WndProc);
            }
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg != NativeImports.WM_SIZING)
            {
                return IntPtr.Zero;
            }

            // The dragged rectangle is in device pixels, the minimum size in device-independent units
            Matrix toDevice = HwndSource.FromHwnd(hwnd).CompositionTarget.TransformToDevice;
            NativeImports.RECT rect = (NativeImports.RECT)Marshal.PtrToStructure(lParam, typeof(NativeImports.RECT));
            int edge = wParam.ToInt32();

            double width = Math.Max(rect.Right - rect.Left, this.MinWidth * toDevice.M11);
            double height = Math.Max(rect.Bottom - rect.Top, this.MinHeight * toDevice.M22);

            // Dragging the top or bottom edge sets the width, any other edge or corner sets the height
            if (edge == NativeImports.WMSZ_TOP || edge == NativeImports.WMSZ_BOTTOM)
            {
                width = height * _aspectRatio;
            }
            else
            {
                height = width / _aspectRatio;
            }

            // Keep the edges opposite to the dragged ones in place
            if (edge == NativeImports.WMSZ_LEFT || edge == NativeImports.WMSZ_TOPLEFT || edge == NativeImports.WMSZ_BOTTOMLEFT)
            {
                rect.Left = rect.Right - (int)Math.Round(width);
            }
            else
            {
                rect.Right = rect.Left + (int)Math.Round(width);
            }

            if (edge == NativeImports.WMSZ_TOP || edge == NativeImports.WMSZ_TOPLEFT || edge == NativeImports.WMSZ_TOPRIGHT)
            {
                rect.Top = rect.Bottom - (int)Math.Round(height);
            }
            else
            {
                rect.Bottom = rect.Top + (int)Math.Round(height);
            }

            Marshal.StructureToPtr(rect, lParam, false);
            handled = true;

            return new IntPtr(1);
        }
    }
}
