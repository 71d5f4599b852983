using System;
using System.Windows.Media;
using Velocity.Mvvm;
using Velocity.Services;

namespace Velocity.ViewModels
{
    // One running job in the worker strip (WorkerEqualizer): Filled of Total cells lit in the
    // stage's accent.
    public class WorkerRowVm : ObservableObject
    {
        public long JobId { get; set; }
        public int Total { get; set; }

        private string _label = "";
        public string Label { get => _label; set => SetProperty(ref _label, value); }

        private int _filled;
        public int Filled { get => _filled; set => SetProperty(ref _filled, value); }

        private string _percentText = "";
        public string PercentText { get => _percentText; set => SetProperty(ref _percentText, value); }

        private Brush _accent = Brushes.Gray;
        public Brush Accent { get => _accent; set => SetProperty(ref _accent, value); }

        private Color _glowColor = Colors.Gray;
        public Color GlowColor { get => _glowColor; set => SetProperty(ref _glowColor, value); }

        // Lit cells for a percentage: 50% of 48 gives 24; out-of-range percentages are clamped.
        public static int FilledFor(int pct, int total) => Math.Clamp(pct, 0, 100) * total / 100;

        // The closing stages (verify, finalize) paint as "success"; every other stage as "running".
        public static (Brush Accent, Color Glow) Palette(string stage)
        {
            var c = ThemeColors.ToColor(ThemeColors.Hex(stage is "verify" or "finalize" ? "success" : "running"));
            var b = new SolidColorBrush(c); b.Freeze();
            return (b, c);
        }
    }
}
