using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Velocity.Licensing;
using Velocity.Licensing.Models;
using Velocity.Licensing.Security;
using Velocity.Services;

namespace Velocity.Dialogs
{
    /// <summary>
    /// Modal licence form. It closes with true only after the server accepts and LicenseGate allows
    /// running; Close hands back null. Every refusal leaves it open with a message in the status
    /// line.
    /// </summary>
    public sealed class LicenseActivationDialog : DialogControl
    {
        private static readonly Brush InkBrush = Frozen(0x2B, 0x32, 0x45);
        private static readonly Brush WarnBrush = Frozen(0x9A, 0x5B, 0x00);
        private static readonly Brush MutedBrush = Frozen(0x5E, 0x68, 0x84);

        private readonly TextBox _name;
        private readonly TextBox _phone;
        private readonly TextBox _email;
        private readonly TextBox _key;
        private readonly Border _pillTrial;
        private readonly Border _pillPaid;
        private readonly TextBlock _pillTrialText;
        private readonly TextBlock _pillPaidText;
        private readonly TextBlock _status;
        private readonly Border _actionBtn;
        private readonly Border _cancelBtn;
        private readonly TextBlock _actionText;
        private readonly StackPanel _fields;
        private readonly TextBlock _contactHint;
        private readonly string _machineHash;

        private bool _paid;
        private bool _busy;
        private ActionMode _mode = ActionMode.Activate;
        private RequestReason _requestReason = RequestReason.ReleaseMachine;
        private bool _requestSent;

        private enum ActionMode { Activate, Replace, Request }
        private enum RequestReason { ReleaseMachine, ReleaseLicense }

        private static string Db => VelocityPaths.WorkspaceDb;

        public LicenseActivationDialog()
        {
            _machineHash = MachineFingerprint.GetMachineHash();
            Background = Brushes.Transparent;

            var panel = new Border
            {
                CornerRadius = new CornerRadius(14),
                Background = new SolidColorBrush(Color.FromRgb(239, 243, 248)),
                BorderBrush = Brush("GlassLineStrongBrush", Color.FromArgb(51, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(20, 18, 20, 16),
                Width = 470,
                Effect = new DropShadowEffect
                {
                    Color = Colors.Black,
                    BlurRadius = 28,
                    ShadowDepth = 8,
                    Opacity = 0.55
                }
            };

            var stack = new StackPanel();
            panel.Child = stack;

            stack.Children.Add(new TextBlock
            {
                Text = "Velocity license",
                Margin = new Thickness(0, 0, 0, 4),
                FontFamily = Font("FontDisplay"),
                FontWeight = FontWeights.SemiBold,
                FontSize = 15,
                Foreground = InkBrush
            });

            stack.Children.Add(new TextBlock
            {
                Text = "Start a free trial, or enter the license key you were given.",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 11.5,
                Margin = new Thickness(0, 0, 0, 14),
                Foreground = MutedBrush
            });

            var pills = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 14)
            };
            _pillTrial = MakePill("Start free trial", out _pillTrialText, () => SetMode(paid: false));
            _pillPaid = MakePill("Use a license key", out _pillPaidText, () => SetMode(paid: true));
            pills.Children.Add(_pillTrial);
            pills.Children.Add(_pillPaid);
            stack.Children.Add(pills);

            _fields = new StackPanel();
            _name = AddField(_fields, "Name", "");
            _phone = AddField(_fields, "Phone", "");
            _email = AddField(_fields, "Email address", "");
            _key = AddField(_fields, "License key", "");
            // Editing the key invalidates any Replace or Request offer, which referred to the key
            // as it was. It also clears _requestSent, so a request can be sent for the new key.
            _key.TextChanged += (_, _) => ResetAction();
            stack.Children.Add(_fields);

            _contactHint = new TextBlock
            {
                Text = "Add your name and email so your reseller can tell you when it is done.",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 11,
                Margin = new Thickness(0, 0, 0, 10),
                Visibility = Visibility.Collapsed,
                Foreground = MutedBrush
            };
            stack.Children.Add(_contactHint);

            _status = new TextBlock
            {
                Text = "Fill in your details to start a free trial.",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12,
                Margin = new Thickness(0, 0, 0, 12),
                Foreground = InkBrush
            };
            stack.Children.Add(_status);

            var btns = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            _cancelBtn = MakeButton("Close", primary: false, out _, () => { if (!_busy) Close(null); });
            _actionBtn = MakeButton("Activate", primary: true, out _actionText, () => OnAction());
            btns.Children.Add(_cancelBtn);
            btns.Children.Add(_actionBtn);
            stack.Children.Add(btns);

            Content = panel;
            // Runs last, because SetMode touches the pills, the key box and the identity fields,
            // which must all exist by then.
            Prefill();
        }

        private void Prefill()
        {
            _name.Text = Get("LICUserName");
            _phone.Text = Get("LICUserPhone");
            _email.Text = Get("LICUserEmail");
            // The key box always starts empty; an existing key is only shown masked, in the
            // message.
            _key.Text = "";

            var cached = LicenseCache.Load();
            // Stored tokens without a cached licence still count as earlier state, so such a
            // computer opens on the key box and not on the trial.
            bool hasState = cached is not null || TokenStore.HasTokens();

            // Only a computer with no cache and no tokens opens in trial mode. The three other
            // branches differ only in the message.
            if (cached is not null && cached.LicenseType == "PAID")
            {
                SetMode(paid: true);
                Info($"This computer already has a license ({cached.MaskedLicenseKey}). Only enter a key below if you want to change to a different one.");
            }
            else if (cached is not null && cached.LicenseType == "TRIAL")
            {
                SetMode(paid: true);
                Info("You are on a free trial. Enter your license key here to move to the full version.");
            }
            else if (hasState)
            {
                SetMode(paid: true);
                Info("Enter your license key to get started.");
            }
            else
            {
                SetMode(paid: false);
                Info("Fill in your details to start a free trial.");
            }
        }

        private void SetMode(bool paid)
        {
            _paid = paid;
            // Switching between trial and key mode drops any pending Replace or Request offer.
            ResetAction();
            StylePill(_pillTrial, _pillTrialText, !paid);
            StylePill(_pillPaid, _pillPaidText, paid);
            // A trial starts from identity alone, so the key box stays off
            // until the licensee switches to a license.
            _key.IsEnabled = paid;
            // Emptied so a later switch back to key mode starts from a blank box.
            if (!paid) _key.Text = "";
            // In key mode the identity fields are read-only; SetAction reopens them for a reseller
            // request.
            SetIdentityLocked(paid);
        }

        private async void OnAction()
        {
            // OnAction is async void, and the button can be clicked again while a call is awaited;
            // _busy drops those clicks.
            if (_busy) return;
            if (_mode == ActionMode.Request)
                await SendResetRequestAsync();
            else
                await ActivateAsync();
        }

        private async System.Threading.Tasks.Task ActivateAsync()
        {
            var name = _name.Text.Trim();
            var phone = _phone.Text.Trim();
            var email = _email.Text.Trim();
            var key = _key.Text.Trim();

            if (!_paid)
            {
                // A trial is identified by who is trying it out, so ask for the
                // same three details a licensee is asked for; the key is never
                // sent on this path.
                if (string.IsNullOrWhiteSpace(name))
                {
                    Warn("Please enter your name.");
                    return;
                }
                if (string.IsNullOrWhiteSpace(phone))
                {
                    Warn("Please enter your phone number.");
                    return;
                }
                if (!IsValidEmail(email))
                {
                    Warn("Please enter a valid email address.");
                    return;
                }
            }
            else if (string.IsNullOrWhiteSpace(key))
            {
                Warn("Please enter your license key.");
                return;
            }
            // Checked after the input checks, so field errors are shown first. Nothing is sent to
            // the server when this check fails.
            if (!LicenseVerifier.IsConfigured)
            {
                Warn("This copy of Velocity is missing part of its setup and cannot be activated. Please contact CalbeTor.");
                return;
            }

            SetBusy(true);
            Info("Checking your license…");

            try
            {
                var client = new LicenseClient();
                // The replace flag is true only on the second click, after OfferReplace has put
                // the form in Replace mode.
                var resp = _paid
                    ? await client.ActivateAsync(key, _machineHash, _mode == ActionMode.Replace)
                    : await client.StartTrialAsync(_machineHash, email, name, phone);

                if (resp.Ok && resp.Result is not null)
                {
                    // Reset before the gate check, so a refusal below leaves a plain Activate
                    // button rather than a Replace offer.
                    SetAction(ActionMode.Activate);
                    // The gate is evaluated without arguments, so it runs only after the new
                    // result and identity have been stored.
                    LicenseValidator.PersistIdentity(resp.Result, name, phone, email);

                    // Never report success unless the licence actually allows
                    // running.
                    var verdict = LicenseGate.Evaluate();
                    // Only Blocked and TrialExpired keep the dialog open. Any other status that is
                    // not allowed still closes it with true.
                    if (!verdict.Allowed &&
                        (verdict.Status == LicenseStatus.Blocked ||
                         verdict.Status == LicenseStatus.TrialExpired))
                    {
                        // A refused trial leaves the key box as the only way forward, so the form
                        // switches to it before the message is written.
                        var refusedTrial = !_paid;
                        if (refusedTrial) SetMode(paid: true);
                        // Detail is preferred; the headline is the fallback when the detail is
                        // empty or whitespace.
                        var why = string.IsNullOrWhiteSpace(verdict.Detail) ? verdict.Headline : verdict.Detail;
                        Warn(!refusedTrial
                            ? why + " Enter a different license key, or contact your provider."
                            : why + " A free trial cannot be used on this computer; enter a license key, or contact your provider.");
                        // This early return skips the SetBusy(false) at the end of the method, so
                        // the form is unlocked here.
                        SetBusy(false);
                        return;
                    }
                    Close(true);
                    return;
                }

                // Each guarded case for the paid path must come before the unguarded case with the
                // same code. The unguarded case then catches only the trial path.
                switch (resp.ErrorCode)
                {
                    case "machine_already_licensed" when _paid:
                        OfferReplace(resp);
                        break;
                    case "machine_already_licensed":
                        AlreadyLicensed(resp);
                        break;
                    case "trial_already_used":
                        Warn("This computer has already had its free trial. Enter a license key to carry on using Velocity.");
                        SetMode(paid: true);
                        break;
                    case "license_expired" when _paid:
                        Warn("This license has run out. Enter a renewed license key, or contact CalbeTor.");
                        break;
                    case "license_expired":
                        // Their trial ended, and the key box is what changes
                        // their licence, so they are put in front of it.
                        Warn("Your free trial on this computer has ended. Choose “Use a license key” to enter a license key.");
                        SetMode(paid: true);
                        break;
                    case "seat_limit_reached":
                    // Both codes mean the key is held by another computer, so the request asks to
                    // release the licence, not this machine.
                    case "machine_mismatch":
                        Warn("This license is already in use on another computer. Only your reseller can move it — send them a request and they will email you when it is done.");
                        OfferRequest(RequestReason.ReleaseLicense);
                        break;
                    case "reset_cooldown":
                        Warn("This license has been moved between computers too recently. Your reseller can move it for you — send them a request below.");
                        OfferRequest(RequestReason.ReleaseLicense);
                        break;
                    // Without a positive wait this falls through to default, and MapError gives
                    // the generic rate_limited text.
                    case "rate_limited" when resp.RetryAfterSeconds > 0:
                        Warn("Please check the license key is correct. If it is, try again in " + DescribeWait(resp.RetryAfterSeconds) + ".");
                        break;
                    default:
                        Warn(MapError(resp.ErrorCode, resp.ErrorMessage, resp.RequestId, resp.StatusCode));
                        break;
                }
            }
            catch (Exception)
            {
                Warn("Something went wrong on this computer. Please try again.");
            }

            SetBusy(false);
        }

        // A trial was asked for although this computer already has a license.
        // The answer is stated once, and the form switches to the key box.
        private void AlreadyLicensed(LicenseApiResult resp)
        {
            var existingKey = resp.Detail("existingLicenseKey") ?? "";
            // Only the last 9 characters are kept, e.g. a 20-character key shows as "…" plus its
            // final 9. A key of 9 or fewer is shown whole, and an empty one adds no brackets.
            var masked = existingKey.Length > 9 ? "…" + existingKey[^9..] : existingKey;

            SetMode(paid: true);
            Info("This computer already has a license" +
                 (masked.Length == 0 ? "" : $" ({masked})") +
                 ", so it does not need a trial. Enter a license key below only if you want to change to a different one.");
        }

        // Identifies what the computer already has. A trial can be replaced
        // with a deliberate extra click; anything else needs the reseller.
        private void OfferReplace(LicenseApiResult resp)
        {
            var existingKey = resp.Detail("existingLicenseKey") ?? "";
            var existingType = resp.Detail("existingLicenseType") ?? "";
            var masked = existingKey.Length > 9 ? "…" + existingKey[^9..] : existingKey;

            // The type is matched ignoring case. Only a trial can be replaced from here; any other
            // licence needs the reseller.
            if (string.Equals(existingType, "TRIAL", StringComparison.OrdinalIgnoreCase))
            {
                Info("This computer is on a free trial. Continuing will end the trial and switch to your new license.");
                // The next click on the action button sends the activation again with replace set.
                SetAction(ActionMode.Replace);
                return;
            }

            Warn("This computer is already using " + (masked.Length == 0 ? "another license" : $"license {masked}") +
                 ". Only your reseller can free it — send them a request and they will email you when it is done.");
            OfferRequest(RequestReason.ReleaseMachine);
        }

        private void OfferRequest(RequestReason reason)
        {
            _requestReason = reason;
            SetAction(ActionMode.Request);
        }

        private void ResetAction()
        {
            // Cleared even when the mode is already Activate, so a key edit always allows a fresh
            // request.
            _requestSent = false;
            // Already in Activate mode, so the lock state and the button need no change.
            if (_mode == ActionMode.Activate) return;
            SetAction(ActionMode.Activate);
        }

        private void SetAction(ActionMode mode)
        {
            _mode = mode;
            _contactHint.Visibility = mode == ActionMode.Request ? Visibility.Visible : Visibility.Collapsed;
            // Identity is locked down once a paid key is entered, so a request
            // leaves it open; it has to be editable to make the request usable.
            SetIdentityLocked(_paid && mode != ActionMode.Request);
            // While busy the label stays "Working…"; SetBusy(false) restores it from ActionLabel.
            if (!_busy) _actionText.Text = ActionLabel();
            StyleAction();
        }

        private string ActionLabel() => _mode switch
        {
            ActionMode.Replace => "Replace and activate",
            ActionMode.Request => _requestSent
                ? "Request sent"
                : _requestReason == RequestReason.ReleaseMachine
                    ? "Send request to release the machine"
                    : "Send request to release my license",
            _ => "Activate"
        };

        // Asks the reseller to release whatever is blocking this licence.
        private async System.Threading.Tasks.Task SendResetRequestAsync()
        {
            // One request per offer: _requestSent blocks repeats until the key changes or the mode
            // is switched.
            if (_requestSent || _busy) return;

            var key = _key.Text.Trim();
            // The request is tied to the key, so an empty box stops here before anything is sent.
            if (key.Length == 0)
            {
                Warn("Please enter your license key first, then ask your reseller to free it.");
                return;
            }

            SetBusy(true);
            Info("Sending your request…");

            try
            {
                var client = new LicenseClient();
                // Name, email and phone are sent as typed, without trimming, so the reseller can
                // reach the licensee.
                var result = await client.RequestResetAsync(
                    key,
                    _machineHash,
                    _name.Text,
                    _email.Text,
                    _phone.Text);

                if (!result.Ok)
                {
                    // The server found nothing to release, so the form goes back to a normal
                    // activation attempt.
                    if (result.Kind == "nothing_to_release")
                    {
                        Warn("Nothing seems to be holding this license at the moment. Please try activating again.");
                        SetAction(ActionMode.Activate);
                        return;
                    }
                    if (result.Kind == "rate_limited" && result.RetryAfterSeconds > 0)
                    {
                        Warn("Please check the license key is correct. If it is, try again in "
                             + DescribeWait(result.RetryAfterSeconds) + "." + Diagnostic(result));
                        // Returns inside try still pass through finally, so SetBusy(false) always
                        // runs.
                        return;
                    }
                    Warn(MapError(result.Kind, result.Message, result.RequestId, result.StatusCode) + Diagnostic(result));
                    return;
                }

                // Set before finally runs SetBusy(false), which then labels the button "Request
                // sent" and dims it to 0.55.
                _requestSent = true;
                var where = _requestReason == RequestReason.ReleaseMachine ? "this computer" : "your license";
                Info(result.AlreadyPending
                    ? $"Your reseller has already been told. They will email you once {where} has been released."
                    : $"Request sent. Your reseller will email you once {where} has been released.");
                _actionText.Text = "Request sent";
            }
            finally
            {
                SetBusy(false);
            }
        }

        private static string MapError(string code, string serverMessage, string? requestId, int statusCode = 0)
        {
            // Codes not listed fall through to the generic message at the end.
            string message = code switch
            {
                "license_not_found" => "This license key was not recognised. Please check it and try again.",
                "license_suspended" => "This license is on hold. Please contact CalbeTor.",
                "license_revoked" => "This license is no longer valid. Please contact CalbeTor.",
                "license_expired" => "This license has expired. Please contact CalbeTor to renew it.",
                "machine_mismatch" => "This license key is already being used on another computer.",
                "seat_limit_reached" => "This license key is already being used on another computer.",
                "machine_already_licensed" => "This computer is already using a different license.",
                "reset_cooldown" => "This license was moved to another computer very recently.",
                "trial_already_used" => "This computer has already used its free trial.",
                "trial_not_offered" => "A free trial is not available for this product.",
                "product_unknown" => "This copy of Velocity could not be matched to a product on the license server. Please contact CalbeTor.",
                "rate_limited" => "Multiple license keys have not been recognised. Please double-check the key, then try again in a few minutes.",
                "invalid_request" => "Some of the details were not accepted. Please check them and try again.",
                "internal_error" => "The license server had a problem. Please try again in a few minutes.",
                "unauthorized" => "The license server did not accept this request. Please contact CalbeTor.",
                "forbidden" => "The license server did not accept this request. Please contact CalbeTor.",
                "http_error" => statusCode switch
                {
                    404 or 405 => "The license server did not recognise this request. It may be at a different address, or need updating. Please contact CalbeTor.",
                    408 or >= 502 and <= 504 => "The license server is temporarily unavailable. Please try again in a few minutes.",
                    _ => $"The license server refused this request (error {statusCode}). Please contact CalbeTor."
                },
                "signature_invalid" => "Could not confirm the reply from the license server. Please contact CalbeTor.",
                "client_update_required" => "This version of Velocity is too old to confirm the license server's reply. Close this window and choose Update now, or install the latest Velocity, then activate again.",
                "unreachable" => "Could not reach the license server. Please check your internet connection and try again.",
                _ => "Could not activate this license. Please try again, or contact CalbeTor."
            };
            return message;
        }

        private static string DescribeWait(int seconds)
        {
            // Waits are rounded up to whole minutes, e.g. 61 seconds gives "about 2 minutes" and
            // 150 gives "about 3 minutes".
            if (seconds <= 60) return "a minute";
            var minutes = (int)Math.Ceiling(seconds / 60.0);
            return minutes == 1 ? "a minute" : $"about {minutes} minutes";
        }

        // The server's answer is shown nowhere — the screen tells the licensee
        // what to do, not what went wrong.
        private static string Diagnostic(ResetRequestResult r)
        {
            return "";
        }

        private void SetBusy(bool busy)
        {
            _busy = busy;
            _fields.IsEnabled = !busy;
            // The pills are disabled here as well, and their click handlers also check _busy.
            _pillTrial.IsEnabled = _pillPaid.IsEnabled = !busy;
            _cancelBtn.Opacity = busy ? 0.5 : 1;
            // 0.6 while working, 0.55 once a request has been sent, and full strength otherwise.
            _actionBtn.Opacity = busy ? 0.6 : (_requestSent && _mode == ActionMode.Request ? 0.55 : 1);
            _actionText.Text = busy ? "Working…" : ActionLabel();
        }

        private void StyleAction()
        {
            // Replacing what exists is the one action here that gives something
            // away, so it is set apart from the ordinary activate button.
            _actionBtn.Background = _mode == ActionMode.Replace ? ReplaceFill() : PrimaryFill();
        }

        private static Brush Frozen(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            // A frozen brush cannot change, so these static instances can be shared by every
            // dialog without change tracking.
            brush.Freeze();
            return brush;
        }

        private void Info(string msg)
        {
            _status.Text = msg;
            _status.Foreground = InkBrush;
        }

        private void Warn(string msg)
        {
            _status.Text = msg;
            _status.Foreground = WarnBrush;
        }

        private static bool IsValidEmail(string? email)
        {
            if (string.IsNullOrWhiteSpace(email)) return false;
            try
            {
                return new System.Net.Mail.MailAddress(email).Address == email;
            }
            catch
            {
                return false;
            }
        }

        private void SetIdentityLocked(bool locked)
        {
            SetReadOnly(_name, locked);
            SetReadOnly(_phone, locked);
            SetReadOnly(_email, locked);
        }

        private Border MakePill(string text, out TextBlock label, Action onClick)
        {
            label = new TextBlock
            {
                Text = text,
                FontSize = 11,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            var pill = new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14, 7, 14, 7),
                Margin = new Thickness(0, 0, 8, 0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Child = label
            };
            // Ignored while busy, so the mode cannot change under a running request.
            pill.MouseLeftButtonUp += (_, _) => { if (!_busy) onClick(); };
            return pill;
        }

        private void StylePill(Border pill, TextBlock label, bool selected)
        {
            if (selected)
            {
                pill.Background = new SolidColorBrush(Color.FromArgb(34, 4, 129, 123));
                pill.BorderBrush = Brush("GreenBrush", Color.FromRgb(4, 129, 123));
                pill.BorderThickness = new Thickness(1);
                label.Foreground = InkBrush;
            }
            else
            {
                pill.Background = new SolidColorBrush(Color.FromArgb(10, 0, 0, 0));
                pill.BorderBrush = Brush("GlassLineBrush", Color.FromArgb(34, 255, 255, 255));
                pill.BorderThickness = new Thickness(1);
                label.Foreground = MutedBrush;
            }
        }

        private TextBox AddField(Panel parent, string label, string value)
        {
            parent.Children.Add(new TextBlock
            {
                Text = label,
                Margin = new Thickness(0, 0, 0, 4),
                FontSize = 10.5,
                Foreground = MutedBrush
            });
            var tb = new TextBox
            {
                Text = value ?? "",
                Margin = new Thickness(0, 0, 0, 10),
                Padding = new Thickness(9, 7, 9, 7),
                FontSize = 12.5,
                Background = new SolidColorBrush(Color.FromArgb(15, 255, 255, 255)),
                Foreground = InkBrush,
                CaretBrush = Brush("GreenBrush", Color.FromRgb(4, 129, 123)),
                BorderBrush = Brush("GlassLineBrush", Color.FromArgb(34, 255, 255, 255)),
                BorderThickness = new Thickness(1)
            };
            parent.Children.Add(tb);
            return tb;
        }

        private static void SetReadOnly(TextBox tb, bool readOnly)
        {
            tb.IsReadOnly = readOnly;
            tb.Opacity = readOnly ? 0.7 : 1;
        }

        private static LinearGradientBrush PrimaryFill()
        {
            var fill = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(1, 1)
            };
            fill.GradientStops.Add(new GradientStop(Color.FromRgb(31, 158, 150), 0));
            fill.GradientStops.Add(new GradientStop(Color.FromRgb(4, 129, 123), 1));
            fill.Freeze();
            return fill;
        }

        // A warmer fill for the one destructive action, so "replace" never
        // reads as the same as "activate".
        private static LinearGradientBrush ReplaceFill()
        {
            var fill = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(1, 1)
            };
            fill.GradientStops.Add(new GradientStop(Color.FromRgb(224, 155, 42), 0));
            fill.GradientStops.Add(new GradientStop(Color.FromRgb(193, 124, 17), 1));
            fill.Freeze();
            return fill;
        }

        private Border MakeButton(string text, bool primary, out TextBlock label, Action onClick)
        {
            label = new TextBlock
            {
                Text = text,
                FontSize = 11.5,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = primary
                    ? new SolidColorBrush(Color.FromRgb(255, 255, 255))
                    : InkBrush
            };
            var btn = new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(16, 8, 16, 8),
                Margin = new Thickness(8, 0, 0, 0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Child = label
            };
            if (primary)
            {
                btn.Background = PrimaryFill();
                btn.BorderThickness = new Thickness(0);
            }
            else
            {
                btn.Background = new SolidColorBrush(Color.FromArgb(10, 0, 0, 0));
                btn.BorderBrush = Brush("GlassLineBrush", Color.FromArgb(34, 255, 255, 255));
                btn.BorderThickness = new Thickness(1);
            }
            btn.MouseLeftButtonUp += (_, _) => onClick();
            return btn;
        }

        private static string Get(string key)
        {
            // A settings read that throws leaves the field empty and does not stop the dialog from
            // opening.
            try { return SettingsStore.Get(Db, key, ""); } catch { return ""; }
        }

        private static Brush Brush(string key, Color fallback)
        {
            // Falls back to a frozen brush of the given colour when there is no application or the
            // resource key is missing.
            if (Application.Current?.TryFindResource(key) is Brush b) return b;
            var s = new SolidColorBrush(fallback);
            s.Freeze();
            return s;
        }

        private static FontFamily Font(string key)
        {
            if (Application.Current?.TryFindResource(key) is FontFamily ff) return ff;
            // Fallback by name when the theme resource is missing: a key containing "Mono" gets
            // Consolas, anything else Segoe UI.
            return new FontFamily(key.Contains("Mono") ? "Consolas" : "Segoe UI");
        }
    }
}
