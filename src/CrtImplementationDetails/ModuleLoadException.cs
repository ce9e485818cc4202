/*
 * Defines two serializable exceptions for a module that fails to load. The second one keeps the
 * primary failure as InnerException and also carries a nested exception that occurred afterwards.
 * GetObjectData writes that nested exception under the key "NestedException", and the
 * serialization constructor reads it back under the same key, so both sides must use that key.
 * ToString lays out the type, the message and the text of both exceptions in marked sections.
 */
using System;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Permissions;

namespace CrtImplementationDetails
{
    [Serializable]
    internal class ModuleLoadException : Exception
    {
		/// <summary>
		/// Fixed message text for a second failure that follows the primary one.
		/// </summary>
		public const string Nested = "A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n";
		protected ModuleLoadException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
		{
		}
		public ModuleLoadException(string message, Exception innerException) : base(message, innerException)
		{
		}
		public ModuleLoadException(string message) : base(message)
		{
		}
	}
	[Serializable]
	internal class ModuleLoadExceptionHandlerException : ModuleLoadException
	{
		/// <summary>
		/// Placeholders 0 to 3 receive the type, the message, the primary exception text and the
		/// nested exception text, in that order, which matches the four-slot array that ToString
		/// builds.
		/// </summary>
		private const string formatString = "\n{0}: {1}\n--- Start of primary exception ---\n{2}\n--- End of primary exception ---\n\n--- Start of nested exception ---\n{3}\n--- End of nested exception ---\n";
		private Exception ex;
		protected ModuleLoadExceptionHandlerException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
		{
			// Reads the nested exception under the key that GetObjectData writes. GetValue throws
			// if a stream lacks that key.
			this.NestedException = (Exception)info.GetValue("NestedException", typeof(Exception));
		}
		public ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException) : base(message, innerException)
		{
			this.NestedException = nestedException;
		}
		public Exception NestedException
		{
			get
			{
				return this.ex;
			}
			set
			{
				this.ex = value;
			}
		}
		public override string ToString()
		{
			string str;
			// Each missing piece becomes an empty string, so an absent inner or nested exception
			// gives an empty section rather than a null argument to Format.
			if (InnerException != null)
			{
				str = InnerException.ToString();
			}
			else
			{
				str = string.Empty;
			}
			string str2;
			if (NestedException != null)
			{
				str2 = NestedException.ToString();
			}
			else
			{
				str2 = string.Empty;
			}
			object[] array = new object[4];
			// GetType returns the runtime type, so a subclass shows its own name.
			array[0] = base.GetType();
			string text2;
			if (Message != null)
			{
				text2 = Message;
			}
			else
			{
				text2 = string.Empty;
			}
			array[1] = text2;
			string text3;
			if (str != null)
			{
				text3 = str;
			}
			else
			{
				text3 = string.Empty;
			}
			array[2] = text3;
			string text4;
			if (str2 != null)
			{
				text4 = str2;
			}
			else
			{
				text4 = string.Empty;
			}
			array[3] = text4;
			return string.Format(formatString, array);
		}
		[SecurityCritical]
		public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
		{
			base.GetObjectData(info, context);
			// Stored with the declared type Exception, so that the serialization constructor can
			// read it back under the same key.
			info.AddValue("NestedException", this.NestedException, typeof(Exception));
		}
	}
}
