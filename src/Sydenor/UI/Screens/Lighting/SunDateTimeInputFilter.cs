using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace Sydenor.UI.Screens.Lighting
{
	/// <summary>
	/// Keeps a TextField in a fixed five-character "dd?dd" shape, with two digits, a separator at
	/// index 2, and two digits.
	/// </summary>
	public static class SunDateTimeInputFilter
	{
		public enum Mask
		{
			MonthDay,  // "MM-DD"
			HourMinute // "HH:MM"
		}

		public const string PlaceholderMonthDay = "MM-DD";
		public const string PlaceholderHourMinute = "HH:MM";
		public const string DefaultMonthDay = "12-31";
		public const string DefaultHourMinute = "00:00";
		public const string ResetMonthDay = "00-00";
		public const string ResetHourMinute = "00:00";

		public static void Attach(TextField field, Mask mask)
		{
			if (field == null) return;

			// These locals are shared per field by the closures below. The key handler records the
			// pending char, and the value-changed handler applies it.
			bool updating = false; // reentrancy guard
			field.maxLength = GetPlaceholder(mask).Length;
			// Not delayed, so the value-changed callback runs on every keystroke rather than on
			// commit.
			field.isDelayed = false;

			char? currentInput = null;
			bool backspace = false;

			// Registered TrickleDown so it runs before the field's own key handling and can stop
			// keys first.
			field.RegisterCallback<KeyDownEvent>(evt =>
			{
				if (evt.keyCode == KeyCode.None && evt.character == '\0')
				{
					// block other non printable keys events
					if (currentInput == null)
					{
						// block navigation when nothing is typed
						evt.StopImmediatePropagation();
					}
					return;
				}

				// Each real key press starts with no pending char.
				currentInput = null;

				// try to get typed char
				if (TryGetTypedChar(evt, out char ch))
				{
					// Non-digits are stopped before the field inserts them. Digits pass through
					// and are placed in the value-changed callback.
					if (!char.IsDigit(ch))
					{
						evt.StopImmediatePropagation();
					}

					currentInput = ch;
					// change value in 'OnChange'
					return;
				}

				switch (evt.keyCode)
				{
					case KeyCode.Return:
					case KeyCode.KeypadEnter:
						field.Blur();
						return;

					// Plain arrows, Home and End move the cursor normally. With Shift they fall
					// through to the Shift block below.
					case KeyCode.RightArrow: // jump to next digit
						if (!evt.shiftKey)
							return;
						break;

					case KeyCode.LeftArrow: // jump to previous digit
						if (!evt.shiftKey)
							return;
						break;

					case KeyCode.Home:
						if (!evt.shiftKey)
							return;
						break;

					case KeyCode.End:
						if (!evt.shiftKey)
							return;
						break;

					case KeyCode.Escape:
						return;

					case KeyCode.Delete:
						// clear
						if (field.selectIndex - field.cursorIndex == 5) // fully selected
						{
							// Resets to zeros instead of clearing, so the length stays 5 and later
							// digits overwrite in place.
							field.cursorIndex = field.selectIndex = 0;
							field.SetValueWithoutNotify(GetResetValue(mask));
							evt.StopImmediatePropagation();
							return;
						}
						evt.StopImmediatePropagation();
						break;
					case KeyCode.Tab:
						// Unity already jump to the field with 'Tab' key and cause weird behavior
						return;

					case KeyCode.Backspace:
						// Backspace acts like typing '0' at the selection start, so the length
						// never shrinks.
						currentInput = '0';
						backspace = true;
						field.cursorIndex = field.selectIndex;
						break;

					default:
						evt.StopImmediatePropagation();
						break;
				}

				// Ignore internal shortcuts that might reset value
				if (evt.shiftKey)
					evt.StopImmediatePropagation();
			}, TrickleDown.TrickleDown);

			// Apply the mask only after the current event
			field.RegisterValueChangedCallback(evt =>
			{
				if (string.IsNullOrEmpty(field.value))
					updating = false; // allow updates

				// Nothing is done without a pending char or a previous value to overwrite.
				if (updating || !currentInput.HasValue || string.IsNullOrEmpty(evt.previousValue))
					return; // block updates

				updating = true; // enable update lock
				// If no branch below matches, res stays empty and the field is cleared.
				var res = "";
				if (backspace)
				{
					int bInd = field.selectIndex;
					backspace = false;
					// Index 2 is the separator, so the backspace targets the digit before it.
					if (bInd == 2) // ignore separator
						bInd--;
					res = evt.previousValue.ReplaceAt(bInd, currentInput.Value);
					field.cursorIndex = field.selectIndex = bInd;
				}
				else if (field.cursorIndex - 1 >= 0 && field.cursorIndex - 1 < 5 && field.cursorIndex - 1 != 2) // typed over a digit
				{
					// The field has already inserted the char, leaving the cursor one past it.
					// Overwriting the previous value there keeps the length at 5. For example,
					// "12-31" with '0' typed at the start becomes "02-31".
					res = evt.previousValue.ReplaceAt(field.cursorIndex - 1, currentInput.Value);
				}
				else if (field.cursorIndex - 1 == 2) // typed over the separator, move past it
				{
					// Skips the separator and writes into index 3. For example, "12-31" with '4'
					// typed at index 2 becomes "12-41".
					field.cursorIndex = field.selectIndex = field.cursorIndex + 1;
					res = evt.previousValue.ReplaceAt(field.cursorIndex - 1, currentInput.Value);
				}

				field.SetValueWithoutNotify(res);
				updating = false;
			});

			field.RegisterCallback<FocusInEvent>(_ =>
			{
				if (string.IsNullOrEmpty(field.value))
				{
					field.SetValueWithoutNotify(GetDefaultValue(mask));
				}
			});

			field.RegisterCallback<FocusOutEvent>(_ => ApplyDefault());
			void ApplyDefault()
			{
				if (updating) return;
				updating = true;

				string res = null;
				// An all-zero month-day is written as null instead of being clamped to "01-01".
				if (mask != Mask.MonthDay || field.value != ResetMonthDay)
				{
					res = ClampToRange(field.value, mask);
				}
				field.SetValueWithoutNotify(res);
				updating = false;
			}
		}

		private static bool TryGetTypedChar(KeyDownEvent evt, out char ch)
		{
			ch = evt.character;
			if (ch != '\0') return true;

			// Handle keypad digits reliably
			var kc = evt.keyCode;
			if (kc >= KeyCode.Keypad0 && kc <= KeyCode.Keypad9)
			{
				// Keypad digits report no character, so they are mapped by offset; Keypad7 becomes
				// '7'.
				ch = (char)('0' + (kc - KeyCode.Keypad0));
				return true;
			}

			return false;
		}

		private static string GetPlaceholder(Mask mask)
			=> mask == Mask.MonthDay ? PlaceholderMonthDay : PlaceholderHourMinute;

		private static char GetSeparator(Mask mask)
			=> mask == Mask.MonthDay ? '-' : ':';

		private static string GetDefaultValue(Mask mask)
			=> mask == Mask.MonthDay ? DefaultMonthDay : DefaultHourMinute;

		private static string GetResetValue(Mask mask)
			=> mask == Mask.MonthDay ? ResetMonthDay : ResetHourMinute;

		/// <summary>
		/// Keeps digits only, inserts the separator after two, and cuts to 5. For example, "1231"
		/// becomes "12-31" and "12345" becomes "12-34".
		/// </summary>
		private static string Format(string input, char sep)
		{
			if (string.IsNullOrEmpty(input)) return string.Empty;

			// keep digits only
			var digits = new string(input.Where(char.IsDigit).ToArray());

			// insert separator after first two
			if (digits.Length > 2)
				digits = digits.Insert(2, sep.ToString());

			// clamp total length (pp + sep + pp = 5)
			if (digits.Length > 5)
				digits = digits.Substring(0, 5);

			return digits;
		}

		public static string ClampToRange(string value, Mask mask)
		{
			char sep = GetSeparator(mask);
			var s = Format(value ?? string.Empty, sep);
			// Incomplete input is returned unclamped, so the parses below always see two digits on
			// each side.
			if (s.Length != 5) return s; // keep as-is until complete

			int p0 = int.Parse(s.Substring(0, 2));
			int p1 = int.Parse(s.Substring(3, 2));

			if (mask == Mask.HourMinute) // hh:mm
			{
				p0 = Clamp(p0, 0, 23);
				p1 = Clamp(p1, 0, 59);
			}
			else // MM-DD (month-day, no year)
			{
				// The month is clamped first because the day limit depends on it. For example,
				// "13-31" gives "12-31", "04-31" gives "04-30", and "00-00" gives "01-01".
				p0 = Clamp(p0, 1, 12);
				// max days depends on month in no-year mode (ignore leap year knowledge)
				p1 = Clamp(p1, 1, MaxDayInMonthNoYear(p0));
			}

			return $"{p0:00}{sep}{p1:00}";
		}

		private static int Clamp(int v, int min, int max) => v < min ? min : (v > max ? max : v);

		private static string ReplaceAt(this string s, int index, char newChar)
		{
			if (s == null) throw new System.ArgumentNullException(nameof(s));
			if (index < 0 || index >= s.Length)
				throw new System.ArgumentOutOfRangeException(nameof(index));

			var chars = s.ToCharArray();
			chars[index] = newChar;
			return new string(chars);
		}

		private static int MaxDayInMonthNoYear(int month)
		{
			switch (month)
			{
				case 1: case 3: case 5: case 7: case 8: case 10: case 12:
					return 31;
				case 4: case 6: case 9: case 11:
					return 30;
				default:
					// Don’t know year; pick 29 so Feb-29 is valid and safely shown in mm-dd
					return 29;
			}
		}
	}
}
