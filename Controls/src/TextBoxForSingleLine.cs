/*
 * Text box that acts as a 20-pixel-high single-line field with a flat border, built on a multiline
 * edit control whose drawing rectangle is inset by 2 pixels. In Hiragana input mode it switches to
 * weighted counting: MaxLength is doubled, _Length counts one for each narrow character and two
 * for each other one, PreProcessMessage refuses typed characters that would pass the limit, and
 * pastes are cut to fit. Every paste first loses everything from the first line break onward and
 * all tabs. It also selects all on entry, takes Ctrl+A as select all, swallows Enter and Escape,
 * and draws the border from ComboBoxEx.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Security.Permissions;
using System.Windows.Forms;

using Component;

namespace Controls {

   public class TextBoxForSingleLine : TextBox {
      private IntPtr _hWnd;
      /// <summary>
      /// Set once in OnCreateControl for Hiragana mode; turns on all weighted counting.
      /// </summary>
      private Boolean _IsZenHan;
      /// <summary>
      /// Weight of the current text: 1 for each narrow character, 2 for each other character.
      /// </summary>
      private Int32 _Length;
      /// <summary>
      /// Weight limit, twice the MaxLength at creation. It stays 0 until set, which also stops it
      /// from being doubled a second time.
      /// </summary>
      private Int32 _MaxLength;

      public TextBoxForSingleLine() {
         this.AcceptsReturn = false;
         this.AcceptsTab = false;
         this.AutoSize = false;
         base.BorderStyle = BorderStyle.FixedSingle;
         base.MaximumSize = new Size(0, 20);
         base.MinimumSize = new Size(0, 20);
         // Multiline stays off in the designer. At run time SetInnerFrame also switches it on
         // before setting the rectangle.
         if (!Win32.IsInDesignMode(this)) {
            base.Multiline = true;
         }

         base.ScrollBars = ScrollBars.None;
         this.WordWrap = false;
      }

      protected override void OnCreateControl() {
         base.OnCreateControl();

         // Example: MaxLength 10 in Hiragana mode becomes a weight limit of 20, enough for ten
         // wide or twenty narrow characters.
         if (this.ImeMode == ImeMode.Hiragana) {
            if (!Win32.IsInDesignMode(this) && _MaxLength == 0) {
               _MaxLength = base.MaxLength * 2;
               _IsZenHan = true;
               base.MaxLength = _MaxLength;
            }
         }

         this.SetInnerFrame();

      }

      protected override void OnHandleCreated(EventArgs e) {
         base.OnHandleCreated(e);
         _hWnd = this.Handle;
      }

      protected override void OnResize(EventArgs e) {
         // Applies the inset again before the base raises Resize.
         SetInnerFrame();
         base.OnResize(e);
      }

      [Browsable(false)]
      public BorderStyle BorderStyle {
         get {
            return BorderStyle.FixedSingle;
         }
         set {
         }
      }

      [Browsable(false)]
      public override Size MaximumSize {
         get {
            return base.MaximumSize;
         }
         set {
         }
      }

      public new Boolean ShouldSerializeMaximumSize() {
         return false;
      }

      [Browsable(false)]
      public override Size MinimumSize {
         get {
            return base.MinimumSize;
         }
         set {
         }
      }

      public new Boolean ShouldSerializeMinimumSize() {
         return false;
      }

      [Browsable(false)]
      [EditorBrowsable(EditorBrowsableState.Never)]
      [DefaultValue(true)]
      public override Boolean Multiline {
         get {
            return base.Multiline;
         }
         set {
            base.Multiline = value;
         }
      }

      public new Boolean ShouldSerializeMultiline() {
         return false;
      }

      protected override void OnEnabledChanged(EventArgs e) {
         base.OnEnabledChanged(e);
         this.BackColor = this.Enabled ? SystemColors.Window : SystemColors.InactiveBorder;
      }

      protected override void OnEnter(EventArgs e) {
         base.OnEnter(e);
         // With everything selected on entry, typing replaces the whole value.
         this.SelectAll();
      }

      protected override void OnModifiedChanged(EventArgs e) {
         base.OnModifiedChanged(e);
         // Recounts the weight after an edit and then clears Modified, so the next edit changes it
         // again and this event fires again.
         if (_IsZenHan) {
            Int32 i = 0;
            if (base.TextLength > 0) {
               TextElementEnumerator enumerator = StringInfo.GetTextElementEnumerator(base.Text);
               Int32 j = 0;
               while (enumerator.MoveNext()) {
                  // Only the first char of each text element is weighed, so a surrogate pair
                  // counts as a single element of weight 2. Example: "a" followed by a character
                  // above 65518 weighs 1 + 2 = 3.
                  j = ((String)enumerator.Current)[0];
                  if (j < 256) {
                     i++;
                  } else if (j >= 65377 && 65439 >= j) {
                     i++;
                  } else if (j >= 65512 && 65518 >= j) {
                     i++;
                  } else {
                     i += 2;
                  }
               }
            }

            _Length = i;

            this.Modified = false;
         }
      }

      /// <summary>
      /// Same weighing as OnModifiedChanged; the Text setter calls it when text is set from code.
      /// </summary>
      private void GetByteLength() {
         Int32 i = 0;
         if (base.TextLength > 0) {
            TextElementEnumerator enumerator = StringInfo.GetTextElementEnumerator(base.Text);
            Int32 j = 0;
            while (enumerator.MoveNext()) {
               j = ((String)enumerator.Current)[0];
               if (j < 256) {
                  i++;
               } else if (j >= 65377 && 65439 >= j) {
                  i++;
               } else if (j >= 65512 && 65518 >= j) {
                  i++;
               } else {
                  i += 2;
               }
            }
         }
         _Length = i;
      }

      public override Boolean PreProcessMessage(ref Message m) {
         Boolean bFlag = false;
         Int32 n = m.WParam.ToInt32();
         switch (m.Msg) {
            // This message carries a virtual key in wParam. Ctrl+A selects all and is consumed;
            // Delete and every other key go to the base.
            case 0x100:
               if (n != (Int32)Keys.Delete) {
                  if (n == (Int32)Keys.A) {
                     if ((Control.ModifierKeys & Keys.Control) != 0) {
                        this.SelectAll();
                        bFlag = true;
                     }
                  }
               }
               break;
            case Win32.Msgs.WM_CHAR:
               switch (n) {
                  case (Int32)Keys.Back:
                     break;
                  case (Int32)Keys.Enter:
                  // Consumed here, so neither the edit control nor the base preprocessing sees
                  // them.
                  case (Int32)Keys.Escape:
                     bFlag = true;
                     break;
                  default:
                     if (_IsZenHan) {
                        if (!Char.IsControl((Char)n)) {
                           if (n < 256) {
                              n = 1;
                           } else if (n >= 65377 && 65439 >= n) {
                              //半角カナ
                              n = 1;
                           } else if (n >= 65512 && 65518 >= n) {
                              //半角記号
                              n = 1;
                           } else {
                              n = 2;
                           }

                           // Example: limit 20 and weight 19. A wide character gives 2 + 19 = 21,
                           // which is over 20 and refused; a narrow one gives 20 and passes.
                           if ((n + _Length) > _MaxLength) {
                              bFlag = true;
                           }
                        }
                     }
                     break;
               }
               break;
         }

         if (!bFlag) {
            bFlag = base.PreProcessMessage(ref m);
         }

         return bFlag;

      }

      public new ScrollBars ScrollBars {
         get {
            return ScrollBars.None;
         }
         set {
         }
      }

      /// <summary>
      /// Uses the handle stored in OnHandleCreated. It reads the edit control's formatting
      /// rectangle, sets left to 2, shifts top, right and bottom by 2, and writes it back.
      /// </summary>
      private void SetInnerFrame() {
         Win32.RECT r = new Win32.RECT();
         if (!base.Multiline) {
            base.Multiline = true;
         }
         Win32.SendMessage(_hWnd, Win32.EM_GETRECT, IntPtr.Zero, ref r);
         r.Left = 2;
         r.Top += 2;
         r.Right += 2;
         r.Bottom += 2;
         Win32.SendMessage(_hWnd, Win32.EM_SETRECT, IntPtr.Zero, ref r);
      }

      public override String Text {
         get {
            return base.Text;
         }
         set {
            base.Text = value;
            if (_IsZenHan) {
               // Keeps the weight current for text set from code, so later typing is checked
               // against the real total.
               GetByteLength();
            }
         }
      }

      /// <summary>
      /// Cuts the clipboard text to fit the weight still free, which is the limit minus the current
      /// weight, and writes the cut text back to the clipboard. Example: 4 free and "ab" plus two
      /// wide characters weigh 1, 2, 4 and then 6, so the clipboard becomes its first three
      /// characters. It returns false when there is no text, no room, or the first character does
      /// not fit.
      /// </summary>
      private Boolean SetPasteString() {
         Int32 byteLength = 0;
         if (Clipboard.ContainsText()) {
            Int32 length = _MaxLength - _Length;
            if (length > 0) {
               String text = Clipboard.GetText();
               TextElementEnumerator chEnumerator = StringInfo.GetTextElementEnumerator(text);
               Int32 byteCount = 0;
               Int32 chValue = 0;
               while (chEnumerator.MoveNext()) {
                  chValue = ((String)chEnumerator.Current)[0];
                  byteCount = 2;
                  if (chValue < 256) {
                     byteCount = 1;
                  } else if (chValue >= 65377 && 65439 >= chValue) {
                     byteCount = 1;
                  } else if (chValue >= 65512 && 65518 >= chValue) {
                     byteCount = 1;
                  }
                  byteLength += byteCount;
                  if (byteLength > length) {
                     byteLength -= byteCount;
                     if (byteLength <= 0) {
                        break;
                     } else {
                        Clipboard.SetText(
                           text.Substring(0, chEnumerator.ElementIndex)
                        );
                        break;
                     }
                  }
               }
            }
         }
         return (byteLength > 0);
      }

      private bool DoPaste() {
         if (base.SelectionLength > 0) {
            Win32.SendMessage(_hWnd, 0x0303, 0, 0);
         }
         return this.SetPasteString();
      }

      private void VerifyClipboard() {
         if (Clipboard.ContainsText()) {
            String text = Clipboard.GetText();
            Boolean bFlag = false;
            Int32 n = 0;
            // Example: "12\r\n34\t5" becomes "12" and "a\tb" becomes "ab". The clipboard is
            // rewritten only when something was removed.
            n = text.IndexOfAny(new Char[] { '\r', '\n' });
            if (n >= 0) {
               text = text.Substring(0, n);
               bFlag = true;
            }
            if (text.IndexOf('\t') >= 0) {
               text = text.Replace("\t", String.Empty);
               bFlag = true;
            }
            if (bFlag) {
               Clipboard.SetText(text);
            }
         }

      }

      protected override void WndProc(ref Message m) {
         switch (m.Msg) {
            case 0x007B:
               m.Result = IntPtr.Zero;
               return;
            case Win32.WM_PASTE:
               // Runs before every paste into this box and its subclasses. In weighted mode the
               // paste must also fit the remaining weight, or the message is dropped.
               this.VerifyClipboard();
               if (_IsZenHan && !this.DoPaste()) {
                  return;
               }
               break;
         }

         base.WndProc(ref m);
         // The border is drawn after base processing so it lands on top of what the edit control
         // painted.
         ComboBoxEx.DrawBorder(ref m, this);
      }

   }

}
