using Velocity.Mvvm;

namespace Velocity.ViewModels
{
    // Checklist row: a label with an on/off state.
    public class CheckItem : ObservableObject
    {
        public string Label { get; }

        private bool _isOn;
        public bool IsOn
        {
            get => _isOn;
            set => SetProperty(ref _isOn, value);
        }

        public CheckItem(string label, bool on = false)
        {
            Label = label;
            // Sets the field directly, so construction raises no PropertyChanged.
            _isOn = on;
        }
    }
}
