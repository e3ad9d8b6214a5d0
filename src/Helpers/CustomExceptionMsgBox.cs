/*
 * Turns exceptions into localized error dialogs. Callers pass an exception's full type name as a
 * string, and GetMsgBox maps it to a text looked up in the WPF application's resources. It then
 * shows that text with an optional extra message in an OK-only error message box. The two
 * exception types declared here have their own cases in that mapping. The caption comes from the
 * static Header, which the static constructor loads from the "Header" resource, so the first use
 * needs a running Application whose resources hold that key.
 */
using System;
using System.Data.Entity.Infrastructure;
using System.Runtime.Serialization;
using System.Windows;
using WPFSetup.Util;

namespace Welronia.Fpsico.Helpers
{
	[Serializable()]
	public class InvalidPasswordException : Exception
	{
		public InvalidPasswordException() : base() { }
		public InvalidPasswordException(string message) : base(message) { }
		public InvalidPasswordException(string message, System.Exception inner) : base(message, inner) { }

		// A constructor is needed for serialization when an
		// exception propagates from a remoting server to the client.
		protected InvalidPasswordException(SerializationInfo sInfo, StreamingContext sContext) :
			base(sInfo, sContext)
		{ }
	}

	[Serializable()]
	public class WrongDBVersionException : Exception
	{
		public WrongDBVersionException() : base() { }
		public WrongDBVersionException(string message) : base(message) { }
		public WrongDBVersionException(string message, System.Exception inner) : base(message, inner) { }

		// A constructor is needed for serialization when an
		// exception propagates from a remoting server to the client.
		protected WrongDBVersionException(SerializationInfo sInfo, StreamingContext sContext) :
			base(sInfo, sContext)
		{ }
	}

	public class CustomExceptionMsgBox
	{
		private static string _header;
		/// <summary>
		/// Shared caption for every dialog; the three-argument GetMsgBox swaps it for one call and
		/// then puts the previous value back.
		/// </summary>
		public static string Header
		{
			set { _header = value; }
			get { return _header; }
		}
		public static string FileNotFoundExceptionMessage
		{
			get { return (string)System.Windows.Application.Current.FindResource("FileNotFoundException"); }
		}
		public static string InvalidPasswordExceptionMessage
		{
			get { return (string)System.Windows.Application.Current.FindResource("InvalidPasswordException"); }
		}
		public static string WrongDBVersionExceptionMessage
		{
			// Two resources joined with a space; the result is used as a format string taking two
			// parameters in GetMsgBox.
			get { return (string)System.Windows.Application.Current.FindResource("WrongVersion") +" "+ (string)System.Windows.Application.Current.FindResource("NewInstall"); }
		}
		public static string IOExceptionMessage
		{
			get { return (string)System.Windows.Application.Current.FindResource("IOException"); }
		}
		public static string SqlExceptionMessage
		{
			get { return (string)System.Windows.Application.Current.FindResource("SqlException"); }
		}
		public static string SEHExceptionMessage
		{
			get { return (string)System.Windows.Application.Current.FindResource("SEHException"); }
		}
		public static string OleDbExceptionMessage
		{
			get { return (string)System.Windows.Application.Current.FindResource("OleDbException"); }
		}
		public static string ExceptionMessage
		{
			get { return (string)System.Windows.Application.Current.FindResource("Exception"); }
		}
		public static string DbUpdateExceptionMessage
		{
			get { return (string) System.Windows.Application.Current.FindResource("DbUpdateException"); }
		}
		static CustomExceptionMsgBox()
		{
			Header = (string)System.Windows.Application.Current.FindResource("Header");
		}
		public static void GetMsgBox(string cType, string message, string title)
		{
			string defaultHeader = Header;
			Header = title;
			GetMsgBox(cType, message);
			Header = defaultHeader;
		}

		/// <summary>
		/// Matching is by exact string, so a derived exception type or a short name like
		/// "IOException" falls to the default message. For example, "System.IO.IOException" with
		/// message "disk full" shows the IOException resource followed directly by "disk full",
		/// with no separator added.
		/// </summary>
		public static void GetMsgBox(string cType, string message, string[] customParams = null)
		{
			// A null array is replaced by an empty one, so the only case that reads customParams
			// is the WrongDBVersionException branch.
			customParams = customParams ?? new string[0];

			string aux;
			switch (cType)
			{
				case "System.IO.FileNotFoundException":
					aux = CustomExceptionMsgBox.FileNotFoundExceptionMessage;
					break;
				case "Welronia.Fpsico.Helpers.InvalidPasswordException":
					aux = CustomExceptionMsgBox.InvalidPasswordExceptionMessage;
					// The caller's message is dropped so only the resource text is shown.
					message = string.Empty;
					break;
				case "Welronia.Fpsico.Helpers.WrongDBVersionException":
					// Needs at least two entries in customParams; with fewer, the indexing throws
					// before any box is shown.
					aux = String.Format(CustomExceptionMsgBox.WrongDBVersionExceptionMessage, customParams[0], customParams[1]);
					message = string.Empty;
					break;
				case "System.IO.IOException":
					aux = CustomExceptionMsgBox.IOExceptionMessage;
					break;
				case "System.Data.Entity.Infrastructure.DbUpdateException":
					aux = CustomExceptionMsgBox.DbUpdateExceptionMessage;
					break;
				case "System.Data.SqlClient.SqlException":
					aux = CustomExceptionMsgBox.SqlExceptionMessage;
					break;
				case "System.Runtime.InteropServices.SEHException":
					aux = CustomExceptionMsgBox.SEHExceptionMessage;
					break;
				case "System.Data.OleDb.OleDbException":
					aux = CustomExceptionMsgBox.OleDbExceptionMessage;
					break;
				case "System.Reflection.TargetInvocationException":
					// TargetInvocationException is shown with the same text as DbUpdateException.
					aux = CustomExceptionMsgBox.DbUpdateExceptionMessage;
					break;
				default:
					aux = CustomExceptionMsgBox.ExceptionMessage;
					break;
			}

			// Centring on the main window is only prepared when one exists; otherwise the box uses
			// default placement.
			if (App.Current.MainWindow != null)
			{
				MessageBoxHelper.PrepToCenterMessageBoxOnForm(App.Current.MainWindow);
			}
			MessageBox.Show(aux + message, Header, MessageBoxButton.OK, MessageBoxImage.Error);
		}
	}

}
