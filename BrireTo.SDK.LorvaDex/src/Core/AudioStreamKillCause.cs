namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// The reason an audio stream was stopped. Unknown is the default.
    /// </summary>
    public enum AudioStreamKillCause
    {
			Unknown,
			SettingsChanged,
			StreamEndedNicely,
			StreamEndedBadly,
            ConnectionClosed,
			/// <summary>The meter was reset; older firmware is also sent the end command.</summary>
			MeterReset,
			UserInitiated,
			/// <summary>The tab playing the stream was closed.</summary>
			AudioPlayerClosing,
			/// <summary>The meter's properties are being read again after its settings changed.</summary>
			PropertiesRefresh,
			/// <summary>The meter's status shows it stopped digital audio.</summary>
			MeterUuiStatus
        }
    }
