/*
 * Date picker that can hold an empty date, stored as 1900/01/01, and keeps its own date-only value
 * in _NowValue next to the native control's value. While empty or unfocused it paints itself:
 * background, the base text unless empty, a drop-down button and a border. On entering with a
 * date, user painting is switched off so the native control draws and edits, and leaving switches
 * it back on. Space toggles between empty and today. Value takes null, DBNull or a DateTime, and
 * changes made in the native control are sent back through the same setter.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Security.Permissions;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;

using Component;

namespace Controls {
   public class DatePickerEx : DateTimePicker {
      /// <summary>
      /// Saved once the handle exists; OnFontChanged sends its font messages to it.
      /// </summary>
      private IntPtr _hWnd;
      /// <summary>
      /// GDI font made from Font; the previous handle is deleted each time a new one is made.
      /// </summary>
      private IntPtr _hFont = IntPtr.Zero;
      /// <summary>
      /// Current date with the time removed; equals NULL_DATE while empty.
      /// </summary>
      private DateTime _NowValue;
      /// <summary>
      /// Decides which pattern SetCustomFormat applies; with Short it uses the culture's short date
      /// pattern.
      /// </summary>
      private DateTimePickerFormat _Format = DateTimePickerFormat.Short;
      /// <summary>
      /// True while the value is the null date, which keeps the picker self-painted with no text.
      /// </summary>
      private Boolean _IsNull;
      private String _CustomFormat = "yyyy/MM/dd";
      /// <summary>
      /// Created once for all instances by the static constructor.
      /// </summary>
      private static VisualStyleRenderer _Picker;
      private static Boolean _ComboBoxRenderer;
      private Boolean _DesignMode;
      private const String DATE_FORMAT = "yyyy/MM/dd";
      private const String NULL_DATESTRING = "1900/01/01";
      /// <summary>
      /// Part and state numbers for the DATEPICKER theme class, used by the static constructor.
      /// </summary>
      private const Int32 DP_DATETEXT = 1;
      private const Int32 DP_DATEBORDER = 2;
      private const Int32 DP_SHOWCALENDARBUTTONRIGHT = 3;
      private const Int32 DPSCBR_NORMAL = 1;
      private const Int32 DPSCBR_HOT = 2;
      private const Int32 DPSCBR_PRESSED = 3;
      private const Int32 DPSCBR_DISABLED = 4;
      private static DateTime NULL_DATE;

      /// <summary>
      /// When visual styles are off or the theme lacks the drop-down button element, OnPaint falls
      /// back to the combo-box renderer or the classic button.
      /// </summary>
      static DatePickerEx() {
         // Parsed once when the type loads; every instance compares against this value to decide
         // whether it is empty.
         NULL_DATE = Convert.ToDateTime(NULL_DATESTRING);
         VisualStyleElement element = VisualStyleElement.CreateElement(
            "DATEPICKER",
            DP_SHOWCALENDARBUTTONRIGHT,
            DPSCBR_NORMAL
         );
         if (VisualStyleRenderer.IsSupported && VisualStyleRenderer.IsElementDefined(element)) {
            _Picker = new VisualStyleRenderer(element);
         }
         _ComboBoxRenderer = ComboBoxRenderer.IsSupported;
      }

      public static DateTime NullDate() {
         return NULL_DATE;
      }

      public DatePickerEx() {
         // Clears FixedHeight so the control does not fix its own height and the 20-pixel size
         // overrides apply.
         this.SetStyle(ControlStyles.FixedHeight, false);
         base.ImeMode = ImeMode.Disable;
         // The native control always runs in Custom format, so the base CustomFormat set by
         // SetCustomFormat decides what it shows.
         base.Format = DateTimePickerFormat.Custom;

         // Drops the time part so this value compares equal with dates later set through Value.
         _NowValue = base.Value.Date;
         if (base.Value != _NowValue) {
            base.Value = _NowValue;
         }
         _IsNull = (_NowValue == NULL_DATE);
         _DesignMode = Win32.IsInDesignMode(this);
         if (_DesignMode) {
            // At design time the format is applied now; at run time it is first applied when Value
            // changes.
            SetCustomFormat();
         }
         // Starts self-painted; OnEnter hands drawing to the native control.
         this.SetStyle(ControlStyles.UserPaint, true);
      }

      /// <summary>
      /// Hides the base DateTime Value with an object so null or DBNull can stand for empty.
      /// </summary>
      public Object Value {
         get {
            return _NowValue;
         }
         set {
            DateTime dtmTemp = _NowValue;
            // A DateTime with a time part is stored as its midnight. Any other non-null object
            // fails the DateTime cast and throws InvalidCastException.
            if (value == null ||
                value == DBNull.Value ||
                NULL_DATE == ((DateTime)value).Date) {
               dtmTemp = NULL_DATE;
               if (!_IsNull) {
                  _IsNull = true;
               }
            } else {
               dtmTemp = ((DateTime)value).Date;
               if (_IsNull) {
                  _IsNull = false;
               }
            }
            // Only a real change touches the native control and the format. When the value becomes
            // empty, base.Value keeps its old date and only the format is cleared to null.
            if (_NowValue != dtmTemp) {
               _NowValue = dtmTemp;
               if (!_IsNull) {
                  base.Value = dtmTemp;
               }
               SetCustomFormat();
            }
         }
      }

      [Browsable(false)]
      public DateTime ValueToDateTime {
         get {
            return _NowValue;
         }
      }

      [Browsable(false)]
      public String ValueToString {
         get {
            // An empty value yields "1900/01/01".
            return _NowValue.ToString(DATE_FORMAT);
         }
      }

      [Browsable(false)]
      [EditorBrowsable(EditorBrowsableState.Never)]
      [DefaultValue(DATE_FORMAT)]
      public String CustomFormat {
         get {
            return _CustomFormat;
         }
         set {
         }
      }

      [Browsable(false)]
      [EditorBrowsable(EditorBrowsableState.Never)]
      [DefaultValue(DateTimePickerFormat.Custom)]
      [TypeConverter(typeof(Enum))]
      public new DateTimePickerFormat Format {
         get {
            return DateTimePickerFormat.Custom;
         }
         set {
         }
      }

      /// <summary>
      /// Sends the display format to the native control: null when empty, otherwise a pattern
      /// chosen by _Format, where Custom means yyyy/MM/dd.
      /// </summary>
      private void SetCustomFormat() {
         if (_IsNull) {
            _CustomFormat = null;
         } else {
            // Patterns are read from the thread's culture at the time of the call, and this runs
            // only on a value change or in the designer.
            DateTimeFormatInfo info = Thread.CurrentThread.CurrentCulture.DateTimeFormat;
            switch (_Format) {
               case DateTimePickerFormat.Long:
                  _CustomFormat = info.LongDatePattern;
                  break;
               case DateTimePickerFormat.Short:
                  _CustomFormat = info.ShortDatePattern;
                  break;
               case DateTimePickerFormat.Time:
                  _CustomFormat = info.ShortTimePattern;
                  break;
               case DateTimePickerFormat.Custom:
                  _CustomFormat = DATE_FORMAT;
                  break;
               default:
                  _CustomFormat = null;
                  break;
            }
         }
         base.CustomFormat = _CustomFormat;
      }

      [Browsable(false)]
      [EditorBrowsable(EditorBrowsableState.Never)]
      [DefaultValue(ImeMode.Disable)]
      [TypeConverter(typeof(Enum))]
      public new ImeMode ImeMode {
         get {
            return ImeMode.Disable;
         }
         set {
         }
      }

      protected override void OnCreateControl() {
         base.OnCreateControl();
         // Applies the font to the native window now that the control has been created.
         OnFontChanged(EventArgs.Empty);
      }

      protected override void OnEnter(EventArgs e) {
         // With a date, the native control paints while focused so its fields can be edited; an
         // empty picker stays self-painted.
         if (!_IsNull) {
            this.SetStyle(ControlStyles.UserPaint, false);
         }
         base.OnEnter(e);
      }

      protected override void OnHandleCreated(EventArgs e) {
         base.OnHandleCreated(e);
         _hWnd = this.Handle;
      }

      protected override void OnFontChanged(EventArgs e) {
         base.OnFontChanged(e);
         // The old GDI font is deleted before a new one is made, so each font change does not
         // leave a handle behind.
         if (_hFont != IntPtr.Zero) {
            Win32.DeleteObject(_hFont);
         }
         _hFont = this.Font.ToHfont();
         // WM_SETFONT with redraw on, followed by a second message carrying the same font handle
         // and a zero lParam.
         Win32.SendMessage(_hWnd, Win32.WM_SETFONT, _hFont, (IntPtr)1);
         Win32.SendMessage(_hWnd, 0x001D, _hFont, IntPtr.Zero);
      }
      
      protected override void OnKeyPress(KeyPressEventArgs e) {
         // From empty, space sets today and raises ValueChanged itself, because OnValueChanged
         // then finds _NowValue already equal to base.Value and stays silent. From a date, it goes
         // back to self-painting and empties the value without raising ValueChanged.
         if (e.KeyChar == ' ') {
            if (_IsNull) {
               this.SetStyle(ControlStyles.UserPaint, false);
               this.Value = DateTime.Today.Date;
               base.OnValueChanged(e);
            } else {
               this.SetStyle(ControlStyles.UserPaint, true);
               this.Value = NULL_DATE;
            }
            e.Handled = true;
         } else {
            base.OnKeyPress(e);
         }
      }

      protected override void OnLeave(EventArgs e) {
         // Back to self-painting on leave, so an unfocused picker is always drawn by OnPaint.
         this.SetStyle(ControlStyles.UserPaint, true);
         base.OnLeave(e);
      }
      
      protected override void OnPaint(PaintEventArgs e) {
         Graphics g = e.Graphics;
         Rectangle rect = this.ClientRectangle;
         // A disabled picker gets InactiveBorder, like ComboBoxEx and the single-line text box.
         using (SolidBrush b = new SolidBrush(this.Enabled ? SystemColors.Window : SystemColors.InactiveBorder)) {
            g.FillRectangle(b, rect);
         }
         if (!_IsNull) {
            // Moves the text one pixel right so it clears the border.
            rect.Offset(1, 0);
            TextRenderer.DrawText(
               g,
               base.Text,
               this.Font,
               rect,
               Color.Black,
               TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter
            );
         }

         // The button is fixed at 16×20 at the right edge, which matches the 20-pixel height
         // forced by the size overrides.
         Rectangle rectButton = new Rectangle(this.ClientSize.Width - 16, 0, 16, 20);
         if (_Picker != null) {
            _Picker.DrawBackground(g, rectButton);
         } else {
            if (_ComboBoxRenderer) {
               ComboBoxRenderer.DrawDropDownButton(
                  g,
                  rectButton,
                  ComboBoxState.Normal
               );
            } else {
               ControlPaint.DrawComboButton(
                  g,
                  rectButton,
                  ButtonState.Normal
               );
            }
         }
         // Uses the same border colours as ComboBoxEx.DrawBorder.
         Color colorBorder = this.Focused ? Color.Blue : this.Enabled ? SystemColors.ControlDarkDark : SystemColors.ControlDark;
         ControlPaint.DrawBorder(
            g,
            this.ClientRectangle,
            colorBorder,
            ButtonBorderStyle.Solid
         );
      }

      protected override void OnValueChanged(EventArgs e) {
         // A native change goes through the Value setter, which strips the time and updates the
         // format, and only then is ValueChanged raised. If nothing differs, no event is raised.
         if (_NowValue != base.Value) {
            this.Value = base.Value;
            base.OnValueChanged(e);
         }
      }

      public override String Text {
         get {
            // Always the stored date as yyyy/MM/dd, so an empty picker returns "1900/01/01", not
            // an empty string.
            return _NowValue.ToString(DATE_FORMAT);
         }
         set {
            // Blank text, whitespace or the null-date string all empty the picker. Other text goes
            // through Convert.ToDateTime, which throws FormatException on text it cannot parse.
            if (String.IsNullOrWhiteSpace(value) || value == NULL_DATESTRING) {
               this.Value = NULL_DATE;
            } else {
               this.Value = Convert.ToDateTime(value);
            }
         }
      }

      [Browsable(false)]
      public int TextLength {
         get {
            // 0 when empty, otherwise 10 (the length of yyyy/MM/dd), whatever the native control
            // shows.
            return (_IsNull ? 0 : DATE_FORMAT.Length);
         }
      }

      /// <summary>
      /// A width of 0 leaves the width free while the height is pinned to 20; writes are ignored.
      /// </summary>
      public override Size MaximumSize {
         get {
            return new Size(0, 20);
         }
         set {
         }
      }

      public override Size MinimumSize {
         get {
            return new Size(0, 20);
         }
         set {
         }
      }

      /// <summary>
      /// Returning false keeps the designer from writing these fixed properties into form code.
      /// </summary>
      public new Boolean ShouldSerializeImeMode() {
         return false;
      }

      public new Boolean ShouldSerializeFormat() {
         return false;
      }

      public new Boolean ShouldSerializeMaximumSize() {
         return false;
      }

      public new Boolean ShouldSerializeMinimumSize() {
         return false;
      }
   }

}
