/*
 * Licence dialog built entirely in code. A centred card shows the licence state, the request code
 * with copy and contact buttons, a key box with activate, and either release plus a tier strip for
 * a licensed copy or card and extension buttons otherwise. Run shows it modally and returns
 * _activated, which the success paths set before closing. While unlicensed, a one-minute timer
 * polls PhoneHome and PortalLink changes are posted back to the form through FromPortal; both
 * hooks are removed when the form closes.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>
    /// Licence screen: shows the request code and takes an activation key.
    ///
    /// When the app starts with the trial over, this is a gate — Esc does
    /// nothing. You type the key or you walk out.
    /// </summary>
    public class ActivationForm : Form
    {
        /// <summary>
        /// Fixed for the form's lifetime; it chooses the close button text, Escape handling, the
        /// immediate first poll and whether a portal or extension result closes the form.
        /// </summary>
        private readonly bool _gate;
        private TextBox _code, _key;
        private CodeInput _keyInput;
        private Label _status;
        /// <summary>
        /// What Run returns; true from construction for an already licensed copy, and set back to
        /// false by DoRelease.
        /// </summary>
        private bool _activated;
        private Label _keyLabel;

        /// <summary>
        /// Checks expired first, then treats every other non-licensed mode as trial; only a
        /// licensed status is shown by tier.
        /// </summary>
        public static string StatusIllustration(LicenseStatus st)
        {
            if (st.Mode == LicenseMode.Expired) return "license-key";
            if (st.Mode != LicenseMode.Licensed) return "trial";
            return TierIllustration(st.Tier);
        }

        /// <summary>
        /// Any tier other than the three named ones falls to the platinum medal.
        /// </summary>
        public static string TierIllustration(LicenseTier tier)
        {
            switch (tier)
            {
                case LicenseTier.Normal:    return "medal-bronze";
                case LicenseTier.Advanced:  return "medal-silver";
                case LicenseTier.Extended:  return "medal-gold";
                default:                    return "medal-platinum";
            }
        }

        /// <summary>
        /// Returns true only when a licence was installed, so the caller can
        /// exit without ever having opened the app behind the screen.
        /// </summary>
        public static bool Run(IWin32Window owner, bool gate)
        {
            var f = new ActivationForm(gate);
            f.ShowDialog(owner);
            return f._activated;
        }

        public ActivationForm(bool gate)
        {
            _gate = gate;
            Ui.Setup(this, gate);

            LicenseStatus lst = License.Current();
            // Gate mode leaves the window size to Ui.Setup.
            if (!gate)
            {
                this.Width = 640;
                this.Height = lst.Mode == LicenseMode.Licensed ? 766 : 744;
            }
            this.Text = L.T("lic_title");

            TableLayoutPanel outer = Ui.Table(3, 3);
            // The card is placed in the middle cell (1,1) of this three by three table.
            Ui.Cols(outer, -100, 620, -100);
            Ui.Rows(outer, -100, 0, -100);

            // One theme everywhere: this card gets the shop's own shelf.
            outer.BackColor = Ui.Bg;

            // The card is laid out at its full height; if the window is ever
            // shorter than that, it scrolls.
            if (!gate) outer.AutoScroll = true;

            bool licensed = lst.Mode == LicenseMode.Licensed;
            var box = Ui.Table(1, 13);
            string art = StatusIllustration(lst);
            // A null illustration means none is available, so the logo picture box fills row 0,
            // which is then 84 high instead of 104.
            bool hasArt = Ui.Illustration(art) != null;
            // One height per card row: 0 art, 1 status, 2 next step, 3–4 request code label and
            // row, 5–6 contact buttons, 7–8 key label and box, 9 activate, 10 release or remedy
            // buttons, 11 tier strip, 12 close. Rows used in only one state get zero in the other;
            // a licensed copy gives rows 2, 5 and 6 zero and row 11 its 106.
            Ui.Rows(box, hasArt ? 104 : 84, 62, licensed ? 0 : 44,
                    28, 54, licensed ? 0 : 58,
                    licensed ? 0 : 48, 30, 52, 52,
                    licensed ? 54 : 46,
                    licensed ? 106 : 0, 52);
            box.AutoSize = true;
            box.BackColor = Ui.Panel;
            box.Padding = new Padding(26, 16, 26, 16);
            box.Margin = new Padding(0);

            if (hasArt)
            {
                var art1 = new IllustrationBox(art);
                art1.Margin = new Padding(0, 0, 0, 4);
                box.Controls.Add(art1, 0, 0);
            }
            else
            {
                var pb = new PictureBox();
                pb.Image = Ui.LogoOn(Ui.Panel);
                pb.SizeMode = PictureBoxSizeMode.Zoom;
                pb.Dock = DockStyle.Fill;
                box.Controls.Add(pb, 0, 0);
            }

            _status = Ui.Lbl(StatusText(lst), 15, true, ContentAlignment.MiddleCenter);
            // A running extension gets a heavier banner.
            if (lst.Extended && lst.Mode == LicenseMode.Trial)
                _status.Font = new Font(_status.Font.FontFamily, 13, FontStyle.Bold);
            // Expired uses the plain text colour, licensed green, and any trial blue.
            _status.ForeColor = lst.Mode == LicenseMode.Expired ? Ui.Text
                              : lst.Mode == LicenseMode.Licensed ? Ui.Green : Ui.Blue;
            box.Controls.Add(_status, 0, 1);

            if (!licensed)
            {
                var next = Ui.Lbl(L.T(lst.Mode == LicenseMode.Expired ? "lic_next_expired" : "lic_next_trial"),
                                  11, false, ContentAlignment.MiddleCenter);
                next.ForeColor = Ui.Gray;
                box.Controls.Add(next, 0, 2);
            }

            box.Controls.Add(Ui.Lbl(L.T("lic_req_code"), 11, false, ContentAlignment.MiddleCenter), 0, 3);

            var codeRow = Ui.Table(2, 1);
            Ui.Cols(codeRow, -100, 160);
            codeRow.Margin = new Padding(0);

            _code = new TextBox();
            _code.Text = lst.RequestCode;
            _code.ReadOnly = true;
            _code.TextAlign = HorizontalAlignment.Center;
            _code.Font = new Font("Consolas", Ui.Quiet ? 15 : 18, Ui.Quiet ? FontStyle.Regular : FontStyle.Bold);
            _code.Dock = DockStyle.Fill;
            _code.RightToLeft = RightToLeft.No;
            _code.BackColor = Color.White;
            _code.Margin = new Padding(0, 6, 0, 6);
            codeRow.Controls.Add(_code, 0, 0);

            // Declared before assignment so the click delegate can capture the button and relabel
            // it after a successful copy; a clipboard failure is swallowed and the label stays.
            Button copy = null;
            copy = Ui.Btn(L.T("lic_copy"), 10, Ui.LightGray, Ui.Text, delegate
            {
                try { Clipboard.SetText(lst.RequestCode); copy.Text = L.T("lic_copied"); }
                catch { }
            });
            copy.Dock = DockStyle.Fill;
            copy.Margin = new Padding(6, 6, 6, 6);
            codeRow.Controls.Add(copy, 1, 0);
            box.Controls.Add(codeRow, 0, 4);

            if (!licensed)
            {
                // Opens a prefilled link built from the request code by WhatsAppHref; in quiet
                // mode the theme green replaces the fixed colour.
                Button wa = Ui.Btn(L.T(""), 15, Ui.Quiet ? Ui.Green : Color.FromArgb(37, 211, 102), Color.White,
                                   delegate { Open(WhatsAppHref(lst.RequestCode)); });
                wa.Dock = DockStyle.Fill;
                wa.Margin = new Padding(0, 4, 0, 4);
                box.Controls.Add(wa, 0, 5);

                var contact = Ui.Table(2, 1);
                Ui.Cols(contact, -50, -50);
                contact.Margin = new Padding(0);

                Button mail = Ui.Btn(L.T("lic_contact_mail"), 11, Ui.LightGray, Ui.Text, delegate
                {
                    OpenMail(lst.RequestCode);
                });
                mail.Dock = DockStyle.Fill;
                mail.Margin = new Padding(0, 2, 3, 6);
                contact.Controls.Add(mail, 0, 0);

                Button offline = Ui.Btn(L.T("lic_buy_offline"), 11, Ui.LightGray, Ui.Text,
                                        delegate { Open(BrandPack.OfflinePurchaseUrl); });
                offline.Dock = DockStyle.Fill;
                offline.Margin = new Padding(3, 2, 0, 6);
                contact.Controls.Add(offline, 1, 0);
                box.Controls.Add(contact, 0, 6);
            }

            _keyLabel = Ui.Lbl(L.T("lic_key"), 11, false, ContentAlignment.MiddleCenter);
            box.Controls.Add(_keyLabel, 0, 7);

            _key = new TextBox();
            _key.TextAlign = HorizontalAlignment.Center;
            _key.Font = new Font("Consolas", Ui.Quiet ? 15 : 18, Ui.Quiet ? FontStyle.Regular : FontStyle.Bold);
            _key.Dock = DockStyle.Fill;
            _key.RightToLeft = RightToLeft.No;
            _key.MaxLength = 64;               // the key, however it is typed: grouped dashes or flat

            // CodeInput gets a predicate that holds only for raw text that is neither master-key
            // shaped nor extractable in the licence-key format.
            _keyInput = CodeInput.Attach(_key, CodeFormat.LicenceKey,
                raw => !MasterKey.KeyShaped(raw) && CodeMask.Extract(raw, CodeFormat.LicenceKey) == null);
            // Each text change re-runs MaskKey, so the bullets switch off once the text takes a
            // master-key shape.
            _key.TextChanged += delegate { MaskKey(); };
            box.Controls.Add(_key, 0, 8);

            Button activate = Ui.Btn(L.T("lic_activate"), 13, Ui.Blue, Color.White, delegate { DoActivate(); });
            activate.Dock = DockStyle.Fill;
            activate.Margin = new Padding(0, 4, 0, 6);
            box.Controls.Add(activate, 0, 9);

            if (licensed)
            {
                Button release = Ui.Btn(L.T("lic_release"), 12, Ui.Orange, Color.White,
                                        delegate { DoRelease(); });
                release.Dock = DockStyle.Fill;
                release.Margin = new Padding(0, 4, 0, 4);
                box.Controls.Add(release, 0, 10);

                var strip = new TierStrip(false);
                strip.Margin = new Padding(0, 4, 0, 2);
                strip.Mark(lst);
                box.Controls.Add(strip, 0, 11);
            }
            else
            {
                var remedy = Ui.Table(2, 1);
                Ui.Cols(remedy, -50, -50);
                remedy.Margin = new Padding(0);

                Button card = Ui.Btn(L.T("lic_card_btn"), 12, Ui.LightGray, Ui.Blue,
                                     delegate { DoCard(); });
                card.Dock = DockStyle.Fill;
                card.Margin = new Padding(0, 2, 3, 4);
                remedy.Controls.Add(card, 0, 0);

                Button ext = Ui.Btn(L.T("lic_ext_btn"), 12, Ui.LightGray, Ui.Blue,
                                    delegate { DoExtension(); });
                ext.Dock = DockStyle.Fill;
                ext.Margin = new Padding(3, 2, 0, 4);
                remedy.Controls.Add(ext, 1, 0);

                box.Controls.Add(remedy, 0, 10);
            }

            Button close = Ui.Btn(_gate ? L.T("exit") : L.T("close"), 12, Ui.LightGray, Ui.Text,
                                  delegate { Close(); });
            close.Dock = DockStyle.Fill;
            // The wide side margins squeeze the close button to the middle of the card.
            close.Margin = new Padding(190, 8, 190, 4);
            box.Controls.Add(close, 0, 12);

            outer.Controls.Add(box, 1, 1);
            Controls.Add(outer);

            // A licensed copy has nothing to type: the key is already here.
            if (lst.Mode == LicenseMode.Licensed)
            {
                _key.Enabled = false;
                activate.Enabled = false;
                // This makes Run return true for a licensed copy even when the dialog is simply
                // closed.
                _activated = true;
                // A non-empty stamp replaces the key label with green bold text.
                string stamp = MasterActivation.StampText();
                if (stamp.Length > 0)
                {
                    _keyLabel.Text = stamp;
                    _keyLabel.ForeColor = Ui.GreenText;
                    _keyLabel.Font = Ui.F(11.5f, true);
                }
            }

            // Enter triggers activation; for a licensed copy that button is disabled.
            AcceptButton = activate;

            // In quiet mode activate turns green as soon as anything is typed and back to blue
            // when the box is emptied.
            if (Ui.Quiet && !licensed)
                _key.TextChanged += delegate
                {
                    activate.BackColor = _key.TextLength > 0 ? Ui.Green : Ui.Blue;
                };

            // Clearing the selection keeps the read-only request code from showing as selected;
            // focus goes to the key box only when it is enabled.
            Shown += delegate
            {
                _code.SelectionLength = 0;
                if (_key.Enabled) _key.Focus();
            };

            if (lst.Mode != LicenseMode.Licensed)
            {
                // Ticks every 60 000 ms from the moment the form is shown; a gate also polls once
                // immediately, and closing stops and disposes the timer.
                var poll = new Timer();
                poll.Interval = 60000;
                poll.Tick += delegate { PhoneHome.Poll(); };
                Shown += delegate
                {
                    poll.Start();
                    if (_gate) PhoneHome.Poll();
                };
                FormClosed += delegate { poll.Stop(); poll.Dispose(); };

                // The handler only posts FromPortal through BeginInvoke so it runs on the form's
                // thread; an exception from posting is swallowed. Removing it on close keeps the
                // static event from holding this form.
                EventHandler onPortal = delegate
                {
                    try { BeginInvoke((MethodInvoker)FromPortal); }
                    catch (Exception) { }
                };
                PortalLink.Changed += onPortal;
                FormClosed += delegate { PortalLink.Changed -= onPortal; };
            }
        }

        public static string WhatsAppHref(string requestCode)
        {
            return BrandPack.WhatsAppLink(L.T("lic_wa_text", requestCode));
        }

        /// <summary>
        /// The same request summary as a mail.
        /// </summary>
        public static string MailHref(string requestCode)
        {
            return BrandPack.SupportMailLink(
                L.T("lic_mail_subject", requestCode), L.T("lic_wa_text", requestCode));
        }

        private static void Open(string url)
        {
            // A failure to start the link is only logged; the user sees nothing.
            try { Process.Start(url); }
            catch (Exception ex) { Store.Log(ex); }
        }

        private void OpenMail(string requestCode)
        {
            // Unlike Open, a failure here also tells the user and shows the support address to
            // write to by hand.
            try { Process.Start(MailHref(requestCode)); }
            catch (Exception ex)
            {
                Store.Log(ex);
                BigMsg.Info(this, L.T("lic_mail_none", BrandPack.SupportEmail));
            }
        }

        private void FromPortal()
        {
            // Does nothing once the form is disposed or already activated, or while the licence is
            // still expired.
            if (IsDisposed || _activated) return;
            LicenseStatus st = License.Current();
            if (st.Mode == LicenseMode.Expired) return;

            // The pending portal message is taken and cleared so it shows only once; when it is
            // empty the status text is shown instead.
            string msg = PortalLink.LastMessage;
            PortalLink.LastMessage = "";

            _status.ForeColor = st.Mode == LicenseMode.Licensed ? Ui.GreenText : Ui.BlueText;
            _status.Text = StatusText(st);
            if (st.Mode == LicenseMode.Licensed) _activated = true;
            BigMsg.Info(this, msg.Length > 0 ? msg : StatusText(st), StatusIllustration(st));
            // In gate mode any non-expired result, trial included, opens the gate.
            if (_gate) { _activated = true; Close(); }
        }

        private string StatusText(LicenseStatus st)
        {
            switch (st.Mode)
            {
                case LicenseMode.Licensed: return L.T("lic_licensed") + "  —  " + L.T("lic_tier", License.TierName(st.Tier));
                case LicenseMode.Expired:  return L.T("lic_expired");
                default:
                    // One day or fewer left gives the last-day text, otherwise the count (3 gives
                    // the count form with 3); an extension appends its end date passed through
                    // TrialExtensionClient.Ltr.
                    return (st.DaysLeft <= 1 ? L.T("lic_trial_last") : L.T("lic_trial_left", st.DaysLeft))
                           + (st.Extended ? " — " + L.T("lic_ext_until", TrialExtensionClient.Ltr(Fmt.Date(st.TrialEnd))) : "");
            }
        }

        private void DoActivate()
        {
            // Both the typed text and the CodeInput raw value are captured before ClearKey wipes
            // the box, so the key never stays visible after an attempt. The store licence is tried
            // first, then the master key against raw and typed, and anything else shows the bad
            // key text.
            string typed = _key.Text;
            string raw = _keyInput.Raw;
            ClearKey();
            if (License.Activate(typed))
            {
                _activated = true;
                MasterActivation.Unstamp();
                PhoneHome.SendAsync("activated");
                _status.ForeColor = Ui.GreenText;
                _status.Text = L.T("lic_activated_ok");
                BigMsg.Info(this, L.T("lic_activated_ok"),
                            TierIllustration(License.Current().Tier));
                Close();
                return;
            }

            // Not a store licence: try the local master key.
            if (MasterKey.MatchesTyped(raw) || MasterKey.MatchesTyped(typed))
            {
                // ForgetClipboard receives raw, or typed when raw is empty, and both locals are
                // nulled before the tier is asked.
                MasterActivation.ForgetClipboard(raw.Length > 0 ? raw : typed);
                typed = null; raw = null;

                LicenseTier t;
                // Cancelling the tier choice leaves the licence untouched and the form open with
                // an orange notice.
                if (!TierPickForm.Ask(this, out t))
                {
                    _status.ForeColor = Ui.OrangeText;
                    _status.Text = L.T("master_cancelled");
                    return;
                }
                if (MasterActivation.Activate(t))
                {
                    _activated = true;
                    PhoneHome.SendAsync("activated");
                    _status.ForeColor = Ui.GreenText;
                    _status.Text = L.T("lic_activated_ok");
                    BigMsg.Info(this, L.T("master_done", License.TierName(t)),
                                TierIllustration(t));
                    Close();
                    return;
                }
                _status.ForeColor = Ui.Red;
                _status.Text = L.T("lic_bad_key");
                return;
            }

            _status.ForeColor = Ui.Red;
            _status.Text = L.T("lic_bad_key");
        }

        private void ClearKey()
        {
            _keyInput.Clear();
            MaskKey();
        }

        private void MaskKey()
        {
            // A null char shows the text plainly; bullets are used unless the box is read-only or
            // the text is master-key shaped, and PasswordChar is assigned only when it changes.
            char mask = _key.ReadOnly || MasterKey.KeyShaped(_key.Text) ? '\0' : '●';
            if (_key.PasswordChar != mask) _key.PasswordChar = mask;
        }

        /// <summary>Activates from a licence card.</summary>
        private void DoCard()
        {
            if (!LicenceCardForm.Run(this)) return;

            // A failed check leaves the gate showing exactly as it was.
            LicenseStatus st = License.Current();
            // A true result from the card form is not enough on its own; only a licensed status
            // afterwards counts.
            if (st.Mode != LicenseMode.Licensed) return;

            // Same success steps as a store key: mark activated, unstamp, report activation, then
            // close.
            _activated = true;
            MasterActivation.Unstamp();
            PhoneHome.SendAsync("activated");
            _status.ForeColor = Ui.GreenText;
            _status.Text = L.T("lic_activated_ok");
            BigMsg.Info(this, L.T("lic_card_done", License.TierName(st.Tier)),
                        TierIllustration(st.Tier));
            Close();
        }

        /// <summary>
        /// Asks for a few more days and lets this screen step aside when
        /// they are granted.
        /// </summary>
        private void DoExtension()
        {
            // A declined request returns early; otherwise the status is refreshed for whatever
            // mode came back, and a running extension gets the bold banner as at construction.
            if (!TrialExtensionForm.Run(this)) return;

            LicenseStatus st = License.Current();
            _status.ForeColor = st.Mode == LicenseMode.Expired ? Ui.Text : Ui.BlueText;
            _status.Text = StatusText(st);
            if (st.Extended)
                _status.Font = new Font(_status.Font.FontFamily, 13, FontStyle.Bold);

            // The gate opens only when the grace is still running.
            if (st.Mode != LicenseMode.Expired && _gate)
            {
                _activated = true;
                Close();
            }
        }

        /// <summary>
        /// Releases the licence and puts the key in the clipboard so it can
        /// be re-entered.
        /// </summary>
        private void DoRelease()
        {
            if (!BigMsg.Confirm(this, L.T("lic_release_confirm"))) return;

            string key = License.Release();
            // A null key from Release leaves the form as it was.
            if (key == null) return;
            MasterActivation.Unstamp();

            // Run now reports no licence, and the returned key is placed in the now read-only box.
            _activated = false;
            _keyInput.SetPlain(key);
            _key.ReadOnly = true;
            _status.ForeColor = Ui.OrangeText;
            _status.Text = L.T("lic_released");
            try { Clipboard.SetText(key); } catch { }
            BigMsg.Info(this, L.T("lic_released_msg", key));
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Escape closes only a non-gate form; a gate passes it to the base handling.
            if (keyData == Keys.Escape && !_gate)
            {
                Close();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
