/*
 * Decodes one fixed-size session-log packet into a timestamp, a type id, a cause id and resource
 * text for the type and the cause. The constructor first picks the type text from the type id.
 * Some types reuse the cause field as a count, a duration or an encoded value and then replace or
 * format the cause. A second switch fills the cause text only when the first switch has not
 * already set it. Deserialize reads exactly one packet from a stream before building an entry.
 */
using System;
using System.IO;
using System.Text.Json.Serialization;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.MimeMex.Properties;

namespace BrireTo.SDK.LorvaDex.Core
{
	[Serializable]
	public class SessionLogEntry_t
	{
		/// <summary>
		/// All three offsets fall within this size, and the constructor needs at least this many
		/// bytes, or BitConverter throws.
		/// </summary>
		public const int SESSION_LOG_ENTRY_SIZE = 8;
		private const int TimeStampOffset = 0;
		private const int TypeIdOffset = 4;
		private const int CauseOrSRecNumOffset = 6;

		private enum SpartanSLogFaultCategory : byte
		{
			None = 0,
			Preamp = 1
		}

		private enum SpartanSLogFaultPreampCode : byte
		{
			None = 0,
			TedsCommsUnavailable = 1
		}

		public UInt32 Timestamp { get; set; }

		public string Type { get; set; }

		public string Cause { get; set; }

		public int Number { get; set; }

		public SpartanSLogType TypeId { get; set; }

		public SpartanSLogCause CauseId { get; set; }

		public SessionLogEntry_t(byte[] entry)
		{
			// BitConverter reads the fields in the host's byte order.
			Timestamp = BitConverter.ToUInt32(entry, TimeStampOffset);
			Number = 0;

			// Spartan session-log entries are a fixed 8-byte packet:
			//   [0..3]  UInt32 timestamp
			//   [4..5]  UInt16 SpartanSLogType
			//   [6..7]  UInt16 SpartanSLogCause (or S-rec number for Sound Recorded events)
			TypeId = (SpartanSLogType)BitConverter.ToUInt16(entry, TypeIdOffset);
			CauseId = (SpartanSLogCause)BitConverter.ToUInt16(entry, CauseOrSRecNumOffset);

			// Set by types that already wrote formatted text into Cause, so the cause switch below
			// does not overwrite it.
			bool detailIsSet = false;

			switch (TypeId)
			{
				case SpartanSLogType.Run:
					Type = Resources.GIDS_Run;
					break;

				case SpartanSLogType.Stop:
					Type = Resources.GIDS_stop1;
					break;

				case SpartanSLogType.Pause:
					Type = Resources.GIDS_pause;
					break;

				case SpartanSLogType.Resume:
					Type = Resources.GIDS_resume;
					break;

				// For sound records the last field is a record number, not a cause, so it moves to
				// Number and the cause is forced to Event to get the event text.
				case SpartanSLogType.SoundRec:
					Type = Resources.GIDS_SOUND_RECORD;
					Number = (UInt16)CauseId;
					CauseId = SpartanSLogCause.Event;
					break;

				case SpartanSLogType.VoiceNote:
					Type = Resources.GIDS_voiceAnnotation;
					break;

				case SpartanSLogType.Disconnect:
					Type = Resources.GIDS_preampDisconnect;
					break;

				case SpartanSLogType.Connect:
					Type = Resources.GIDS_preampConnect;
					break;

				case SpartanSLogType.Fault:
					Type = Resources.GIDS_fault;
					// Fault packet format: category in upper byte, fault code in lower byte.
					// Preamp category 1 + code 1 = TEDS communications unavailable.
					Cause = FormatSlogFaultValue((UInt16)CauseId);
					detailIsSet = true;
					break;

				// The last field holds seconds. A value of 30 gives a type text ending in "(30
				// s)", and 0 shows the undo text instead. The cause is then forced to Manual.
				case SpartanSLogType.BackErase:
					{
						int seconds = (UInt16)CauseId;
						var durationText = (seconds > 0) ? $"{seconds} s" : Resources.GIDS_Undo;
						Type = Resources.GIDS_backErase + " (" + durationText + ")";
						CauseId = SpartanSLogCause.Manual;
					}
					break;

				case SpartanSLogType.CalCheck:
					Type = Resources.GIDS_calCheck;
					Cause = FormatSlogDbValue((UInt16)CauseId);
					detailIsSet = true;
					break;

				case SpartanSLogType.Calibration:
					Type = Resources.GIDS_calibrationChange;
					Cause = FormatSlogDbValue((UInt16)CauseId);
					detailIsSet = true;
					break;

				// An unknown type still falls through to the cause switch, so its cause text is
				// decoded.
				default:
					Type = Resources.GIDS_UNKNOWN;
					break;
			}

			if (detailIsSet == false)
			{
				switch (CauseId)
				{
					case SpartanSLogCause.Local:
						Cause = Resources.GIDS_local;
						break;

					case SpartanSLogCause.Remote:
						Cause = Resources.GIDS_remote;
						break;

					case SpartanSLogCause.Timer:
						Cause = Resources.GIDS_timer;
						break;

					case SpartanSLogCause.Power:
						Cause = Resources.GIDS_Power;
						break;

					case SpartanSLogCause.Event:
						Cause = Resources.GIDS_event;
						break;

					case SpartanSLogCause.Memory:
						Cause = Resources.GIDS_Memory;
						break;

					case SpartanSLogCause.Watchdog:
						Cause = Resources.GIDS_watchdog;
						break;

					case SpartanSLogCause.DataLoss:
						Cause = Resources.GIDS_DataLoss;
						break;

					case SpartanSLogCause.Preamp:
						Cause = Resources.GIDS_preamp;
						break;

					case SpartanSLogCause.Manual:
						Cause = Resources.GIDS_Manual;
						break;
					default:
						Cause = Resources.GIDS_UNKNOWN;
						break;
				}
			}
		}

		/// <summary>
		/// Example: raw 0xFF71 (65393) reinterpreted as Int16 is -143, giving whole 14, frac 3 and
		/// the text "-14.3 dB". The sign is added separately so that values between -0.9 and -0.1
		/// keep their minus sign.
		/// </summary>
		private static string FormatSlogDbValue(UInt16 data)
		{
            // The Spartan memo encodes dB values in tenths of dB.
            // Treat the 16-bit field as signed to represent negative values (e.g. -143 => -14.3 dB).
            Int16 signed = unchecked((Int16)data);
            int tenths = signed;
            int absTenths = tenths < 0 ? -tenths : tenths;
            int whole = absTenths / 10;
            int frac = absTenths % 10;
            string sign = tenths < 0 ? "-" : string.Empty;
            return $"{sign}{whole}.{frac} dB";
        }

        /// <summary>
        /// Example: 0x0101 splits into category 1 and code 1, giving the TEDS text. 0x0102 gives
        /// the general preamp-fault text, and 0x0203 gives the fault text followed by "2:3".
        /// </summary>
        private static string FormatSlogFaultValue(UInt16 data)
        {
			byte category = (byte)(data >> 8);
			byte code = (byte)(data & 0xFF);

			if (category == (byte)SpartanSLogFaultCategory.Preamp)
			{
				if (code == (byte)SpartanSLogFaultPreampCode.TedsCommsUnavailable)
				{
					return Resources.GIDS_preampFaultTedsCommunicationError;
				}

				return Resources.GIDS_preampFault;
			}

			return $"{Resources.GIDS_fault} {category}:{code}";
		}

		/// <summary>
		/// Consumes exactly SESSION_LOG_ENTRY_SIZE bytes from the stream for each call, so repeated
		/// calls walk a log packet by packet.
		/// </summary>
		public static SessionLogEntry_t Deserialize(Stream source)
		{
			byte[] entry = new byte[SESSION_LOG_ENTRY_SIZE];
			// A single Read may return fewer than 8 bytes, so reading continues until the packet is
			// full; a stream that ends first throws.
			int read = 0;
			while (read < entry.Length)
			{
				int count = source.Read(entry, read, entry.Length - read);
				if (count == 0)
				{
					throw new EndOfStreamException();
				}
				read += count;
			}

			return new SessionLogEntry_t(entry);
		}
	}
}
