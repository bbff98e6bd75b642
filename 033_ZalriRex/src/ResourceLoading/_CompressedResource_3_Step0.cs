/*
 * Loads an embedded manifest resource, turns it into a byte table, and reads length-prefixed
 * UTF-16 strings from that table; it also defines time-line lists that record value changes for
 * statistics. The ResourceStrings static constructor decodes the resource name from Base64 and
 * passes the resource stream to ResourceDecoder.Decode. Decode takes a lock and calls DecodeCore,
 * which reads a flag byte and, depending on its bits, DES-decrypts and/or inflates the rest into
 * shared MemoryStreams before copying the result out as an array. The ListItems-derived classes
 * keep a current item, a previous item and a History list, and close each item's duration through
 * the shared TimeLineDuration object.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace ResourceLoading
{
	internal class ResourceStrings
	{
		/// <summary>
		/// The static constructor fills this table once. GetString indexes straight into it, so
		/// every offset passed in must point at a length prefix inside the table.
		/// </summary>
		internal static readonly byte[] s_Data;

		static ResourceStrings()
		{
			if (ResourceStrings.s_Data == null)
			{
				string resourceName = "Q1JTdGF0ZU1hY2hpbmUk";
				byte[] nameBytes = Convert.FromBase64String(resourceName);
				resourceName = Encoding.UTF8.GetString(nameBytes, 0, nameBytes.Length);
				Stream manifestResourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
				ResourceStrings.s_Data = ResourceDecoder.Decode(97L, manifestResourceStream);
			}
		}

		/// <summary>
		/// The top two bits of the first byte choose the prefix width: 0xxxxxxx is a 7-bit length
		/// in one byte, 10xxxxxx a 14-bit length in two bytes, and 11xxxxxx a 30-bit length in four
		/// bytes, all big-endian. The length counts bytes, not characters, because it goes straight
		/// to Encoding.Unicode.GetString. For example, the bytes 0x81 0x02 give (0x01 &lt;&lt; 8) |
		/// 0x02 = 258, and the text starts at offset + 2.
		/// </summary>
		internal static string GetString(int offset)
		{
			int length = 0;
			if ((ResourceStrings.s_Data[offset] & 128) == 0)
			{
				length = (int)ResourceStrings.s_Data[offset];
				offset++;
			}
			else if ((ResourceStrings.s_Data[offset] & 64) == 0)
			{
				length = (int)((int)(ResourceStrings.s_Data[offset] & 127) << 8);
				length |= (int)ResourceStrings.s_Data[offset + 1];
				offset += 2;
			}
			else
			{
				length = (int)((int)(ResourceStrings.s_Data[offset] & 63) << 24);
				length |= (int)((int)ResourceStrings.s_Data[offset + 1] << 16);
				length |= (int)((int)ResourceStrings.s_Data[offset + 2] << 8);
				length |= (int)ResourceStrings.s_Data[offset + 3];
				offset += 4;
			}
			string result;
			// A zero length returns string.Empty without decoding. Interning makes repeated reads
			// of the same text share one instance.
			if (length < 1)
			{
				result = string.Empty;
			}
			else
			{
				string text = Encoding.Unicode.GetString(ResourceStrings.s_Data, offset, length);
				result = string.Intern(text);
			}
			return result;
		}
	}
}

namespace ZalriRex.Statistics
{
	[Serializable]
	public class ListItems<T> : ListItems<ItemDescription<T>, T>
	{
		public ListItems()
		{
		}

		/// <summary>
		/// The first call only opens the current item and starts the time line, returning false.
		/// After that a repeated value is ignored. A different value moves the current item into
		/// m_Previous, closes its Duration, appends it to History and returns true.
		/// </summary>
		public override bool ValueChange(T newValue, DateTime changeTime, TimeSpan timeZone)
		{
			bool Return;
			if (this.m_Current == null)
			{
				this.m_Current = new ItemDescription<T>(newValue, changeTime, new TimeSpan(), timeZone);
				this.TimeLineDuration = new Duration(changeTime);
				Return = false;
			}
			else
			{
				if (this.m_Current.Value.Equals(newValue))
				{
					Return = false;
				}
				else
				{
					this.m_Previous = this.m_Current;
					this.m_Current = new ItemDescription<T>(newValue, changeTime, new TimeSpan(), timeZone);
					// Duration.Add returns only the rounded growth of the running total since its
					// previous call, so this item is credited with the span from the last closed
					// change up to changeTime.
					this.m_Previous.Duration = this.TimeLineDuration.Add(changeTime);
					this.History.Add(this.m_Previous);
					Return = true;
				}
			}
			return Return;
		}
	}

}
namespace ResourceLoading
{
	/// <summary>
	/// The two scratch streams are shared by every decode and rewound to position zero before each
	/// write, so callers go through DecodeLocked, which serializes access with s_Lock.
	/// </summary>
	internal class ResourceDecoder
	{
		static ResourceDecoder()
		{
			ResourceDecoder.s_DecryptBuffer = new MemoryStream(0);
			ResourceDecoder.s_InflateBuffer = new MemoryStream(0);
			ResourceDecoder.s_Lock = new object();
		}

		/// <summary>
		/// Finds "PublicKeyToken=" (or its lowercase form) in the full name, skips those 15
		/// characters and parses the next 16 hex digits as a long. It returns null when the token
		/// text is absent, starts with n, or parsing throws. Reversing the BitConverter bytes on a
		/// little-endian machine puts them in text order, so "0102030405060708" becomes 01 02 … 08.
		/// </summary>
		private static byte[] GetPublicKeyToken(Assembly assembly)
		{
			byte[] Return;
			try
			{
				string fullName = assembly.FullName;
				int index = fullName.IndexOf("PublicKeyToken=");
				if (index < 0)
				{
					index = fullName.IndexOf("publickeytoken=");
				}
				if (index < 0)
				{
					Return = null;
				}
				else
				{
					index += 15;
					if (fullName[index] == 'n' || fullName[index] == 'N')
					{
						Return = null;
					}
					else
					{
						string tokenText = fullName.Substring(index, 16);
						long token = long.Parse(tokenText, NumberStyles.HexNumber);
						byte[] bytes = BitConverter.GetBytes(token);
						Array.Reverse(bytes);
						Return = bytes;
					}
				}
			}
			catch
			{
				Return = null;
			}
			return Return;
		}

		internal static byte[] DecodeLocked(Stream input)
		{
			object lockObject;
			Monitor.Enter(lockObject = ResourceDecoder.s_Lock);
			byte[] result;
			try
			{
				result = ResourceDecoder.DecodeCore(97L, input);
			}
			finally
			{
				Monitor.Exit(lockObject);
			}
			return result;
		}

		/// <summary>
		/// If entering the lock throws HostProtectionException, decoding runs on the same stream
		/// without the lock.
		/// </summary>
		internal static byte[] Decode(long seed, Stream input)
		{
			byte[] result;
			try
			{
				result = ResourceDecoder.DecodeLocked(input);
			}
			catch (HostProtectionException)
			{
				result = ResourceDecoder.DecodeCore(97L, input);
			}
			return result;
		}

		/// <summary>
		/// The first byte is bit-inverted to form the flags, and the two bytes after it are
		/// skipped. Flag 2 means an 8-byte DES IV and an 8-byte key follow, then ciphertext up to
		/// the end of the stream. Flag 8 means the current source is inflated. With neither flag
		/// set, the raw remainder is returned.
		/// </summary>
		internal static byte[] DecodeCore(long seed, Stream input)
		{
			Stream source = input;
			MemoryStream output = null;
			ushort flags = (ushort)input.ReadByte();
			// For example, a stored 0xF5 inverts to 0xFF0A, which has both bit 2 and bit 8 set, so
			// the data is decrypted and then inflated.
			flags = (ushort)~flags;
			for (int i = 1; i < 3; i++)
			{
				input.ReadByte();
			}
			if ((flags & 2) != 0)
			{
				DESCryptoServiceProvider descryptoServiceProvider = new DESCryptoServiceProvider();
				byte[] iv = new byte[8];
				input.Read(iv, 0, 8);
				descryptoServiceProvider.IV = iv;
				byte[] key = new byte[8];
				input.Read(key, 0, 8);
				bool keyIsEmpty = true;
				foreach (byte keyByte in key)
				{
					if (keyByte != 0)
					{
						keyIsEmpty = false;
						break;
					}
				}
				// A key made entirely of zero bytes is replaced by the executing assembly's public
				// key token.
				if (keyIsEmpty)
				{
					key = ResourceDecoder.GetPublicKeyToken(Assembly.GetExecutingAssembly());
				}
				descryptoServiceProvider.Key = key;
				ResourceDecoder.s_DecryptBuffer.Position = 0L;
				ICryptoTransform cryptoTransform = descryptoServiceProvider.CreateDecryptor();
				int inputBlockSize = cryptoTransform.InputBlockSize;
				byte[] outputBlock = new byte[cryptoTransform.OutputBlockSize];
				byte[] inputBlock = new byte[cryptoTransform.InputBlockSize];
				int position = (int)input.Position;
				// Whole blocks go through TransformBlock only while more bytes remain after them.
				// The last block is left for TransformFinalBlock, which removes the padding. With
				// 8-byte blocks, position 19 and length 35, one block is read at 19, and the final
				// 8 bytes from 27 go to TransformFinalBlock.
				while ((long)(position + inputBlockSize) < input.Length)
				{
					input.Read(inputBlock, 0, inputBlockSize);
					int written = cryptoTransform.TransformBlock(inputBlock, 0, inputBlockSize, outputBlock, 0);
					ResourceDecoder.s_DecryptBuffer.Write(outputBlock, 0, written);
					position += inputBlockSize;
				}
				input.Read(inputBlock, 0, (int)(input.Length - position));
				byte[] finalBlock = cryptoTransform.TransformFinalBlock(inputBlock, 0, (int)(input.Length - position));
				ResourceDecoder.s_DecryptBuffer.Write(finalBlock, 0, finalBlock.Length);
				// The decrypted buffer becomes both the source for inflation and the result used
				// if inflation is skipped or throws.
				source = ResourceDecoder.s_DecryptBuffer;
				source.Position = 0L;
				output = ResourceDecoder.s_DecryptBuffer;
			}
			if ((flags & 8) != 0)
			{
				// Any decompression exception is swallowed, and output then keeps its earlier
				// value: the decrypted buffer, or null.
				try
				{
					ResourceDecoder.s_InflateBuffer.Position = 0L;
					DeflateStream deflateStream = new DeflateStream(source, CompressionMode.Decompress);
					int bufferSize = 1000;
					byte[] buffer = new byte[bufferSize];
					int read;
					// Reads in 1000-byte chunks and stops after the first read that returns fewer
					// than 1000 bytes.
					do
					{
						read = deflateStream.Read(buffer, 0, bufferSize);
						if (read > 0)
						{
							ResourceDecoder.s_InflateBuffer.Write(buffer, 0, read);
						}
					}
					while (read >= bufferSize);
					output = ResourceDecoder.s_InflateBuffer;
				}
				catch (Exception)
				{
				}
			}
			byte[] result;
			if (output != null)
			{
				result = output.ToArray();
			}
			else
			{
				// This path is reached only when no flag produced an output stream, so it returns
				// everything after the three header bytes unchanged.
				byte[] remaining = new byte[input.Length - input.Position];
				input.Read(remaining, 0, remaining.Length);
				result = remaining;
			}
			return result;
		}

		private static readonly object s_Lock;

		private static readonly MemoryStream s_DecryptBuffer;

		private static readonly MemoryStream s_InflateBuffer;
	}
}

namespace ZalriRex.Statistics
{
	[Serializable]
	public class ListAgentState : ListItems<ZalriRex.Data.AgentStates>
	{
		private TimeSpan m_MinDuration = new TimeSpan(0, 0, 1);

		public ListAgentState()
		{
		}
		/// <summary>
		/// A repeated axWorkingAfterCall counts as a change only when data differs; any other
		/// repeated value is ignored. If the current state is neither axReady nor axDestroyed and
		/// began at most m_MinDuration (one second) ago, it is overwritten without entering
		/// History. Otherwise the usual close-out appends the previous item and returns true.
		/// </summary>
		public override bool ValueChange(ZalriRex.Data.AgentStates newValue, DateTime changeTime, TimeSpan timeZone, string data)
		{
			bool Return;
			if (this.m_Current == null)
			{
				this.m_Current = new ItemDescription<ZalriRex.Data.AgentStates>(newValue, changeTime, new TimeSpan(), timeZone, data);
				this.TimeLineDuration = new Duration(changeTime);
				Return = false;
			}
			else
			{
				if (newValue == ZalriRex.Data.AgentStates.axWorkingAfterCall && this.m_Current.Value.Equals(newValue) && data == this.m_Current.Data)
					Return = false;
				else if (newValue != ZalriRex.Data.AgentStates.axWorkingAfterCall && this.m_Current.Value.Equals(newValue))
					Return = false;
				else if (this.m_Current.Value != ZalriRex.Data.AgentStates.axReady
					&& this.m_Current.Value != ZalriRex.Data.AgentStates.axDestroyed
					&& changeTime.Subtract(this.m_Current.StartTime) <= this.m_MinDuration)
				{
					// New states other than axReady, axBusy and axReserved inherit the short
					// state's start time, so the brief state is absorbed into them.
					if (newValue != ZalriRex.Data.AgentStates.axReady
						&& newValue != ZalriRex.Data.AgentStates.axBusy
						&& newValue != ZalriRex.Data.AgentStates.axReserved)
					{
						this.m_Current = new ItemDescription<ZalriRex.Data.AgentStates>(newValue, m_Current.StartTime, new TimeSpan(), timeZone, data);
						Return = false;
					}
					else
					{
						this.m_Current = new ItemDescription<ZalriRex.Data.AgentStates>(newValue, changeTime, new TimeSpan(), timeZone, data);
						// Advancing the time line here uses up the span of the discarded short
						// state, so the next closed item's Duration does not include it.
						TimeSpan Addspan = this.TimeLineDuration.Add(changeTime);
						Return = false;
					}
				}
				else
				{
					this.m_Previous = this.m_Current;
					this.m_Current = new ItemDescription<ZalriRex.Data.AgentStates>(newValue, changeTime, new TimeSpan(), timeZone, data);
					this.m_Previous.Duration = this.TimeLineDuration.Add(changeTime);
					this.History.Add(this.m_Previous);
					Return = true;
				}
			}
			return Return;
		}
	}

}
namespace ZalriRex.Statistics
{
	[Serializable]
	public class ListAgentWaiting : ListItems<ZalriRex.Data.AgentWaitingAction>
	{
		private TimeSpan m_MinDuration = new TimeSpan(0, 0, 1);

		public ListAgentWaiting()
		{

		}

		/// <summary>
		/// A change less than or equal to one second after the current start replaces the value but
		/// keeps the old start time. A longer-lived value whose kind matches m_Previous is added to
		/// m_Previous.Duration instead of creating a new History entry. Otherwise the old
		/// m_Previous is flagged SaveAllowed, and the current item is closed, appended and reported
		/// with true.
		/// </summary>
		public override bool ValueChange(ZalriRex.Data.AgentWaitingAction newValue, DateTime changeTime, TimeSpan timeZone, string data)
		{
			bool Return;
			if (this.m_Current == null)
			{
				this.m_Current = new ItemDescription<ZalriRex.Data.AgentWaitingAction>(newValue, changeTime, new TimeSpan(), timeZone, data);
				this.TimeLineDuration = new Duration(changeTime);
				Return = false;
			}
			else
			{
				if (this.m_Current.Value.Equals(newValue))
				{
					Return = false;
				}
				else
				{
					TimeSpan RealDuration = changeTime.Subtract(this.m_Current.StartTime);
					if (RealDuration <= this.m_MinDuration)
					{
						this.m_Current = new ItemDescription<ZalriRex.Data.AgentWaitingAction>(newValue, this.m_Current.StartTime, new TimeSpan(), timeZone, data);
						Return = false;
					}
					else
					{
						if (this.m_Previous != null && this.m_Previous.Value == this.m_Current.Value)
						{
							// This branch is reached after short replacements bring the current
							// value back to the previous one; the previous item keeps growing and
							// stays unflagged.
							this.m_Previous.Duration += this.TimeLineDuration.Add(changeTime);
							this.m_Current = new ItemDescription<ZalriRex.Data.AgentWaitingAction>(newValue, changeTime, new TimeSpan(), timeZone, data);
							Return = false;
						}
						else
						{
							if (this.m_Previous != null)
								this.m_Previous.SaveAllowed = true;
							this.m_Previous = this.m_Current;
							this.m_Current = new ItemDescription<ZalriRex.Data.AgentWaitingAction>(newValue, changeTime, new TimeSpan(), timeZone, data);
							this.m_Previous.Duration = this.TimeLineDuration.Add(changeTime);
							this.History.Add(this.m_Previous);
							Return = true;
						}
					}
				}
			}
			return Return;
		}
	}

}
namespace ZalriRex.Statistics
{
	/// <summary>
	/// Serializable holder for an id, start time, zone offset and duration, set through the
	/// constructor or setters. m_sysIdentity starts at -1 and m_sysIsSaved at false.
	/// </summary>
	[Serializable]
	public class DefaultListInformation
	{
		private string m_Id;
		private DateTime m_StartDateTime;
		private TimeSpan m_Timezone;
		private TimeSpan m_Duration = new TimeSpan();

		private bool m_sysIsSaved = false;
		private int m_sysIdentity = -1;

		public DefaultListInformation()
		{
		}

		public DefaultListInformation(String id, DateTime startDateTime, TimeSpan timeZone, TimeSpan duration)
		{
			m_Id = id;
			m_StartDateTime = startDateTime;
			m_Timezone = timeZone;
			m_Duration = duration;

		}

		public String Id
		{
			get
			{
				return this.m_Id;
			}
			set
			{
				this.m_Id = value;
			}
		}

		public DateTime StartDateTime
		{
			get
			{
				return this.m_StartDateTime;
			}
			set
			{
				this.m_StartDateTime = value;
			}
		}

		public TimeSpan Timezone
		{
			get
			{
				return this.m_Timezone;
			}
			set
			{
				this.m_Timezone = value;
			}
		}

		public TimeSpan Duration
		{
			get
			{
				return this.m_Duration;
			}
			set
			{
				this.m_Duration = value;
			}
		}

		public bool sysIsSaved
		{
			get
			{
				return this.m_sysIsSaved;
			}
			set
			{
				this.m_sysIsSaved = value;
			}
		}

		public int sysIdentity
		{
			get
			{
				return this.m_sysIdentity;
			}
			set
			{
				this.m_sysIdentity = value;
			}
		}
	}
}
