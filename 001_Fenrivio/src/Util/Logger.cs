using System;
using System.Text;
using System.Collections;
using System.Reflection;

namespace Fenrivio.Util {
	/// <summary>
	/// Represents a log entry, capturing all the information available about a 
	/// log category.
	/// </summary>
	public class LogItem {
		/// <summary>
		/// Gets or sets the source of this log item, or null if the source is unknown.
		/// </summary>
		/// <remarks>
		/// Typically this value will have overriden a
		/// <see cref="object.ToString()"/> method for convenient logging.
		/// </remarks>
		/// <value>The source of this log item or null if the source is unknown.</value>
		public object Source {
			get;
			set;
		}
		
		/// <summary>
		/// Gets or sets the full path to which the log item has bubbled up to, or
		/// null if the log has not bubbled to any sources' logs.
		/// </summary>
		/// <remarks>
		/// Typically this is the result of an optional Parent feature extended by the
		/// source, however can also include the control structures that lead to the
		/// source's logging execution.
		/// <para></para>
		/// To add to this path, see the <see cref="AddParent(string)"/> method.
		/// </remarks>
		/// <value>The full path to which the log item has bubbled up to, or null if the
		/// log has not bubbled to any sources' logs.</value>
		public string SourcePath {
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the timestamp of this item.
		/// </summary>
		/// <value>The timestamp of this item.</value>
		public DateTime Timestamp {
			get;
			set;
		}
		/// <summary>
		/// Gets or sets a value indicating whether this item is of the "Fine-tuning" level
		/// </summary>
		/// <remarks>
		/// This property is to check whether the log is supposed to be logging at the
		/// subsystem's current operating point.  For example, a logger that prints
		/// extra values used in debugging.
		/// </remarks>
		/// <value>True if the item is a "Fine-tuning" level item, otherwise false.</value>
		public bool Fine {
			get;
			set;
		}
		/// <summary>
		/// Gets or sets a value indicating whether the value of this instance is an Error.
		/// </summary>
		/// <remarks>
		/// Error denotes bad operation or a crash; Fine implies an operating point setting,
		/// i.e., verbose logging.
		/// </remarks>
		/// <value>True if the item is an error or warning item, otherwise false.</value>
		public bool Error {
			get;
			set;
		}
		/// <summary>
		/// Gets or sets a .NET <see cref="Exception"/> instance that caused this log item.
		/// </summary>
		/// <value>The .NET <see cref="Exception"/> instance that caused this log item.
		/// </value>
		public Exception Exception {
			get;
			set;
		}

		/// <summary>
		/// Gets or sets a category name under which this log item should be filed.
		/// </summary>
		/// <remarks>
		/// A category is a higher level group for filtering log items.  This is given directly
		/// by the sources.
		/// </remarks>
		/// <value>The category name under which this log item should be filed.</value>
		public string Category {
			get;
			set;
		}
		/// <summary>
		/// Gets or sets the log message text.
		/// </summary>
		/// <value>The log message text.</value>
		public string Message {
			get;
			set;
		}
		
		/// <summary>
		/// Appends a source name to the beginning of the current <see cref="LogItem.SourcePath"/>.
		/// </summary>
		/// <param name="name">The parent name for this source item.</param>
		public void AddParent (string name) {
			// The first name becomes the whole path.
			if (string.IsNullOrEmpty (SourcePath)) {
				SourcePath = name;
				return;
			}
			// The new name goes in front, so paths read from the outermost parent inward. Adding
			// "a" to "b.c" gives "a.b.c".
			SourcePath = string.Format ("{0}.{1}", name, SourcePath);
		}
	}

	/// <summary>
	/// Represents a logger for an object in a system (or software system).
	/// </summary>
	/// <remarks>
	/// Acts as an event stream where the source can fire a LogItem to communicate details
	/// about the running of the system. The <see cref="Logger.Log(LogItem)"/> method
	/// dispatches events to the subscribers of the <see cref="Logger.Logging"/> event.
	/// <para></para>The categories give a high level meaning to the log item.
	/// </remarks>
	public class Logger {
		/// <summary>
		/// Gets or sets the source object of the item that will be logging data.
		/// </summary>
		/// <value>The source object that is logging items.</value>
		public object Source {
			get;
			set;
		}

		/// <summary>
		/// Escapes backslashes, control characters and non-ASCII characters of a string
		/// and encloses the result in the given characters.
		/// </summary>
		/// <param name="str">The string to escape.</param>
		/// <param name="enclosureChars">The opening and closing characters, or null for none.</param>
		/// <returns>The escaped string, or "null" if <paramref name="str"/> is null.</returns>
		public static string Escape (string str, string enclosureChars) {
			// A null string is rendered as the unenclosed text "null", so it cannot be confused
			// with an empty string, which renders as "[]".
			if (str == null) {
				return "null";
			}
			// The capacity is a minimum, and escapes make the result longer.
			StringBuilder sb = new StringBuilder (str.Length);
			if (enclosureChars != null && enclosureChars.Length > 0) {
				sb.Append (enclosureChars[0]);
			}
			foreach (char c in str) {
				// Backslash is escaped first so that the escape sequences that follow stay
				// unambiguous.
				if (c == '\\') {
					sb.Append ("\\\\");
				} else if (c == '\t') {
					sb.Append ("\\t");
				} else if (c == '\r') {
					sb.Append ("\\r");
				} else if (c == '\n') {
					sb.Append ("\\n");
				} else if (c > '\u00ff') {
					sb.AppendFormat ("\\u{0:X4}", (int)c);
				} else if (c < ' ' || c > '~') {
					sb.AppendFormat ("\\x{0}{1}", HEXDIGITS[c / 16], HEXDIGITS[c % 16]);
				} else {
					sb.Append (c);
				}
			}
			if (enclosureChars != null && enclosureChars.Length > 0) {
				// A single enclosure character is used on both sides. Two characters give a
				// separate opener and closer, and any extra characters are ignored.
				if (enclosureChars.Length > 1) {
					sb.Append (enclosureChars[1]);
				} else {
					sb.Append (enclosureChars[0]);
				}
			}
			return sb.ToString ();
		}

		public static string Escape (string str) {
			// Square brackets are the default enclosure. The string "a\tb" becomes [a\tb].
			return Escape (str, "[]");
		}
		/// <summary>
		/// Escapes backslashes, control characters and non-ASCII bytes of a buffer range
		/// and encloses the result in the given characters.
		/// </summary>
		/// <param name="buffer">The bytes to escape.</param>
		/// <param name="offset">The index of the first byte.</param>
		/// <param name="count">The number of bytes.</param>
		/// <param name="enclosureChars">The opening and closing characters, or null for none.</param>
		/// <returns>The escaped text, or "null" if <paramref name="buffer"/> is null.</returns>
		public static string Escape (byte[] buffer, int offset, int count, string enclosureChars) {
			// A null buffer is rendered as the text "null", and offset and count are not
			// range-checked.
			if (buffer == null) {
				return "null";
			}
			StringBuilder sb = new StringBuilder (buffer.Length);
			if (enclosureChars != null && enclosureChars.Length > 0) {
				sb.Append (enclosureChars[0]);
			}
			// Only count bytes starting at offset are read, each byte is treated as a single
			// Latin-1 character, and values 0x7F and above always use the \x form.
			for (int i = 0; i < count; i++) {
				byte c = buffer[offset + i];
				if (c == '\\') {
					sb.Append ("\\\\");
				} else if (c == '\t') {
					sb.Append ("\\t");
				} else if (c == '\r') {
					sb.Append ("\\r");
				} else if (c == '\n') {
					sb.Append ("\\n");
				} else if (c < ' ' || c > '~') {
					sb.AppendFormat ("\\x{0}{1}", HEXDIGITS[c / 16], HEXDIGITS[c % 16]);
				} else {
					sb.Append ((char)c);
				}
			}
			if (enclosureChars != null && enclosureChars.Length > 0) {
				if (enclosureChars.Length > 1) {
					sb.Append (enclosureChars[1]);
				} else {
					sb.Append (enclosureChars[0]);
				}
			}
			return sb.ToString ();
		}

		/// <summary>
		/// Uppercase digits are used for the \x escapes.
		/// </summary>
		private static readonly char[] HEXDIGITS = { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'A', 'B',
			'C', 'D', 'E', 'F' };
		
		public static string ObjToString (Object obj) {
			// A null value prints "null" at every nesting level.
			if (obj == null) {
				return "null";
			}
			Type t = obj.GetType ();
			// Strings are matched before the IEnumerable branch, so they are escaped as a whole
			// and not split into characters.
			if (t == typeof (string)) {
				return Escape ((string)obj, "[]");
			}
			// Primitives and DateTime use their own ToString, which depends on culture, so other
			// structs such as decimal fall through to ShallowDump.
			if (t.IsPrimitive || obj is DateTime) {
				return obj.ToString ();
			}
			if (t.IsEnum) {
				// Enum.GetName returns null for combined flags or undefined values.
				return Enum.GetName (t, obj);
			}
			// Arrays show their length before the elements. Multi-dimensional arrays are not
			// supported by GetValue(int).
			if (t.IsArray) {
				Array array = (Array)obj;
				StringBuilder sb = new StringBuilder ();
				int size = array.Length;
				sb.AppendFormat ("Count:{0},Items:[", size);
				for (int i = 0; i < size; i++) {
					if (i != 0) {
						sb.Append (',');
					}
					object o = array.GetValue (i);
					sb.Append (ObjToString (o));
				}
				sb.Append ("]");
				return sb.ToString ();
			}
			// The collection is enumerated once, and lazy sequences run their code here.
			if (obj is IEnumerable) {
				StringBuilder sb = new StringBuilder ();
				sb.Append ("[");
				bool first = true;
				// Elements are formatted recursively, so a collection that contains itself never
				// terminates.
				foreach (object o in (IEnumerable)obj) {
					if (first) {
						first = false;
					} else {
						sb.Append (",");
					}
					sb.Append (ObjToString (o));
				}
				sb.Append ("]");
				return sb.ToString ();
			}
			// Any other object falls back to listing its public members.
			return ShallowDump (obj);
		}
		
		/// <summary>
		/// Values are formatted recursively with no depth limit, so reference cycles recurse
		/// without bound.
		/// </summary>
		private static string ShallowDump (object o) {
			Type t = o.GetType ();
			StringBuilder sb = new StringBuilder ();
			bool first = true;
			// All public instance fields are listed before all public instance properties.
			foreach (FieldInfo fi in t.GetFields (BindingFlags.Public | BindingFlags.Instance)) {
				if (!first) {
					sb.Append (", ");
				} else {
					first = false;
				}
				string name = fi.Name;
				object val = fi.GetValue (o);
				string desc = Logger.ObjToString (val);
				sb.Append (name);
				sb.Append (':');
				sb.Append (desc);
			}
			foreach (PropertyInfo pi in t.GetProperties (BindingFlags.Public | BindingFlags.Instance)) {
				if (!first) {
					sb.Append (", ");
				} else {
					first = false;
				}
				string name = pi.Name;
				// Indexers and getters that throw make this call fail, and getters run with their
				// side effects.
				object val = pi.GetValue (o, null);
				string desc = Logger.ObjToString (val);
				sb.Append (name);
				sb.Append (':');
				sb.Append (desc);
			}
			return sb.ToString ();
		}
		
		/// <summary>
		/// An event bus for submitting log items.
		/// </summary>
		/// <seealso cref="Logger.Log(LogItem)"/>
		/// <seealso cref="Logger.Log(bool, bool, string, string)"/>
		public event LogHandler Logging;

		/// <summary>
		/// Logs an item with the given flags, category and message text.
		/// </summary>
		/// <param name="fine">Whether the item is a fine-tuning level item.</param>
		/// <param name="error">Whether the item is an error item.</param>
		/// <param name="category">The category by which this item is to be
		/// classified.</param>
		/// <param name="message">A log text message.</param>
		/// <seealso cref="Logger.Log(bool, bool, string, string, Exception)"/>
		public void Log (bool fine, bool error, string category, string message) {
			Log (fine, error, category, message, null);
		}
		/// <summary>
		/// Logs an item with the given flags, category, message text and exception.
		/// </summary>
		/// <remarks>
		/// A <see cref="Source"/> must be set before logging.
		/// </remarks>
		/// <param name="fine">Whether the item is a fine-tuning level item.</param>
		/// <param name="error">Whether the item is an error item.</param>
		/// <param name="category">The category by which this item is to be
		/// classified.</param>
		/// <param name="message">A log text message.</param>
		/// <param name="exc">An .NET exception that should be recorded.</param>
		public void Log (bool fine, bool error, string category, string message, Exception exc) {
			// The check runs even when nothing is subscribed, so a missing Source always throws.
			if (Source == null) {
				throw new InvalidOperationException ("A source must be set.");
			}
			// The handler is copied to a local so that an unsubscribe on another thread between
			// the check and the call cannot leave a null delegate.
			LogHandler li = Logging;
			if (li != null) {
				// No item is built when there are no subscribers. The timestamp is local time, and
				// SourcePath is left null.
				LogItem item = new LogItem ();
				item.Source = this.Source;
				item.Timestamp = DateTime.Now;
				item.Fine = fine;
				item.Error = error;
				item.Category = category;
				item.Exception = exc;
				item.Message = message;
                // An exception thrown by a handler propagates to the caller and stops the handlers
                // after it.
                li(item);
			}
		}
		
		/// <summary>
		/// Emits the specified log item to any subscribers.
		/// </summary>
		/// <param name="li">A fully populated <see cref="LogItem"/>.</param>
		/// <seealso cref="Logger.Log(bool, bool, string, string)"/>
		public void Log (LogItem li) {
			// This overload passes the item on exactly as given. It does not check Source or fill
			// in the timestamp.
			LogHandler handler = Logging;
			if (handler != null) {
                handler(li);
			}
		}
		
		/// <summary>
		/// Emits the specified log item to any subscribers and sets it's "Fine" attribute
		/// to false.
		/// </summary>
		/// <param name="category">The category by which this item is to be
		/// classified.</param>
		/// <param name="msg">A log text message.</param>
		/// <seealso cref="Logger.Log(bool, bool, string, string)"/>
		public void Log (String category, String msg) {
			Log (false, false, category, msg);
		}
		
		/// <summary>
		/// Emits the specified log item to any subscribers and sets it's "Fine" and
		/// "Message" attribute to false and null, respectively.
		/// </summary>
		/// <param name="category">The category by which this item is to be
		/// classified.</param>
		/// <seealso cref="Logger.Log(bool, bool, string, string)"/>
		public void Log (String category) {
			Log (false, false, category, null);
		}

		/// <summary>
		/// Emits the specified log item to any subscribers after formatting with the given arg.
		/// </summary>
		/// <param name="category">The category by which this item is to be
		/// classified.</param>
		/// <param name="msg_fmt">An argumented format string for the message.</param>
		/// <param name="arg0">An argument to pass to msg_fmt.</param>
		public void Log (String category, String msgFormat, object arg0) {
			// string.Format throws on a null or malformed format before anything is logged.
			Log (false, false, category, string.Format (msgFormat, arg0));
		}

		/// <summary>
		/// Emits the specified log item to any subscribers after formatting with the given args.
		/// </summary>
		/// <param name="category">The category by which this item is to be
		/// classified.</param>
		/// <param name="msg_fmt">An argumented format string for the message.</param>
		/// <param name="arg0">An argument to pass to msg_fmt.</param>
		/// <param name="arg1">An argument to pass to msg_fmt.</param>
		public void Log (String category, String msgFormat, object arg0, object arg1) {
			Log (false, false, category, string.Format (msgFormat, arg0, arg1));
		}

		/// <summary>
		/// Emits the specified log item to any subscribers after formatting with the given args.
		/// </summary>
		/// <param name="category">The category by which this item is to be
		/// classified.</param>
		/// <param name="msg_fmt">An argumented format string for the message.</param>
		/// <param name="arg0">An argument to pass to msg_fmt.</param>
		/// <param name="arg1">An argument to pass to msg_fmt.</param>
		/// <param name="arg2">An argument to pass to msg_fmt.</param>
		public void Log (String category, String msgFormat, object arg0, object arg1, object arg2) {
			Log (false, false, category, string.Format (msgFormat, arg0, arg1, arg2));
		}

		/// <summary>
		/// Emits the specified log item to any subscribers after formatting with the given args.
		/// </summary>
		/// <param name="category">The category by which this item is to be
		/// classified.</param>
		/// <param name="msg_fmt">An argumented format string for the message.</param>
		/// <param name="args">A variable argument list to pass to msg_fmt.</param>
		public void Log (String category, String msgFormat, params object[] args) {
			// A null args array makes string.Format throw.
			Log (false, false, category, string.Format (msgFormat, args));
		}

		/// <summary>
		/// Logs a bad operation with the given category and no extra information.
		/// </summary>
		/// <param name="category">The category.</param>
		/// <seealso cref="Logger.Log(string)"/>
		/// <seealso cref="Logger.Log(bool, bool, string, string)"/>
		public void LogError (String category) {
			Log (false, true, category, null);
		}
		/// <summary>
		/// Logs a bad operation with the given category from the exception.
		/// </summary>
		/// <param name="category">The category.</param>
		/// <seealso cref="Logger.Log(bool, bool, string, string)"/>
		public void LogError (String category, Exception exc) {
			// A null exception throws before logging. The message is the type's full name, a
			// colon, then the exception message.
			Log (false, true, category, exc.GetType () + ":" + exc.Message, exc);
		}
		/// <summary>
		/// Logs a bad operation with the given category.
		/// </summary>
		/// <param name="category">The category.</param>
		/// <param name="msg">The log text message.</param>
		/// <seealso cref="Logger.Log(bool, bool, string, string)"/>
		public void LogError (String category, String msg) {
			Log (false, true, category, msg);
		}
		/// <summary>
		/// Logs an item with the specified category from the given exception.
		/// </summary>
		/// <parameter name="category">The category by which this item is to be
		/// classified.</parameter>
		/// <parameter name="exc">The exception to log.</parameter>
		public void Log (String category, Exception exc) {
			// This overload is marked as an error even though it is named Log.
			Log (false, true, category, exc.GetType () + ":" + exc.Message, exc);
		}

		/// <summary>
		/// Logs an item with the specified category.
		/// </summary>
		/// <param name="category">The category by which this item is to be
		/// classified.</param>
		/// <seealso cref="Logger.Log(bool, bool, string, string)"/>
		public void Fine (String category) {
			// Fine items carry no error flag unless they go through the overload that takes a
			// bool.
			Log (true, false, category, null);
		}
		/// <summary>
		/// Logs an item with the specified category and message text.
		/// </summary>
		/// <param name="category">The category by which this item is to be
		/// classified.</param>
		/// <param name="msg">A log text message.</param>
		/// <seealso cref="Logger.Log(bool, bool, string, string)"/>
		public void Fine (bool error, String category, String msg) {
			Log (true, error, category, msg);
		}
		/// <summary>
		/// Logs an item with the specified category and message text.
		/// </summary>
		/// <param name="category">The category by which this item is to be
		/// classified.</param>
		/// <param name="msg">A log text message.</param>
		/// <seealso cref="Logger.Log(bool, bool, string, string)"/>
		public void Fine (String category, String msg) {
			Log (true, false, category, msg);
		}

		/// <summary>
		/// Logs an item with the specified category after formatting with the given arg.
		/// </summary>
		/// <param name="category">The category by which this item is to be
		/// classified.</param>
		/// <param name="msg_fmt">An argumented format string for the message.</param>
		/// <param name="arg0">An argument to pass to msg_fmt.</param>
		public void Fine (String category, String msgFormat, object arg0) {
			Log (true, false, category, string.Format (msgFormat, arg0));
		}

		/// <summary>
		/// Logs an item with the specified category after formatting with the given args.
		/// </summary>
		/// <param name="category">The category by which this item is to be
		/// classified.</param>
		/// <param name="msg_fmt">An argumented format string for the message.</param>
		/// <param name="arg0">An argument to pass to msg_fmt.</param>
		/// <param name="arg1">An argument to pass to msg_fmt.</param>
		public void Fine (String category, String msgFormat, object arg0, object arg1) {
			Log (true, false, category, string.Format (msgFormat, arg0, arg1));
		}

		/// <summary>
		/// Logs an item with the specified category after formatting with the given args.
		/// </summary>
		/// <param name="category">The category by which this item is to be
		/// classified.</param>
		/// <param name="msg_fmt">An argumented format string for the message.</param>
		/// <param name="arg0">An argument to pass to msg_fmt.</param>
		/// <param name="arg1">An argument to pass to msg_fmt.</param>
		/// <param name="arg2">An argument to pass to msg_fmt.</param>
		public void Fine (String category, String msgFormat, object arg0, object arg1, object arg2) {
			Log (true, false, category, string.Format (msgFormat, arg0, arg1, arg2));
		}

		/// <summary>
		/// Logs a bad operation with the given category.
		/// </summary>
		/// <param name="category">The category.</param>
		/// <seealso cref="Logger.Log(bool, bool, string, string)"/>
		public void FineError (String category) {
			Log (true, true, category, null);
		}
		/// <summary>
		/// Logs a bad operation with the given category.
		/// </summary>
		/// <param name="category">The category.</param>
		/// <param name="msg">The log text message.</param>
		/// <seealso cref="Logger.Log(bool, bool, string, string)"/>
		public void FineError (String category, String msg) {
			Log (true, true, category, msg);
		}

		/// <summary>
		/// Logs a bad operation with the given category.
		/// </summary>
		/// <param name="category">The category.</param>
		/// <param name="msg_fmt">An argumented format string for the message.</param>
		/// <param name="arg0">An argument to pass to msg_fmt.</param>
		/// <seealso cref="Logger.Log(bool, bool, string, string)"/>
		public void FineError (String category, String msgFormat, object arg0) {
			Log (true, true, category, string.Format (msgFormat, arg0));
		}
		/// <summary>
		/// Logs a bad operation with the given category.
		/// </summary>
		/// <param name="category">The category.</param>
		/// <param name="msg_fmt">An argumented format string for the message.</param>
		/// <param name="arg0">An argument to pass to msg_fmt.</param>
		/// <param name="arg1">An argument to pass to msg_fmt.</param>
		/// <seealso cref="Logger.Log(bool, bool, string, string)"/>
		public void FineError (String category, String msgFormat, object arg0, object arg1) {
			Log (true, true, category, string.Format (msgFormat, arg0, arg1));
		}
		/// <summary>
		/// Logs a bad operation with the given category.
		/// </summary>
		/// <parameter name="category">The category by which this item is to be
		/// classified.</parameter>
		/// <param name="msg_fmt">An argumented format string for the message.</param>
		/// <param name="arg0">An argument to pass to msg_fmt.</param>
		/// <param name="arg1">An argument to pass to msg_fmt.</param>
		/// <param name="arg2">An argument to pass to msg_fmt.</param>
		/// <seealso cref="Logger.Log(bool, bool, string, string)"/>
		public void FineError (String category, String msgFormat, object arg0, object arg1, object arg2) {
			Log (true, true, category, string.Format (msgFormat, arg0, arg1, arg2));
		}
		/// <summary>
		/// Logs an item with the specified category from the given exception.
		/// </summary>
		/// <parameter name="category">The category by which this item is to be
		/// classified.</parameter>
		/// <parameter name="exc">The exception to log.</parameter>
		public void FineError (String category, Exception exc) {
			// A null exception throws here, just as it does in LogError.
			Log (true, true, category, exc.GetType () + ":" + exc.Message, exc);
		}
	}
}
