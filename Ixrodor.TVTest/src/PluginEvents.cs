/*
 * Codes and bit fields decoded from the bridge message's WParam: the event number, plugin state
 * flags and recording state.
 */
using System;

namespace Ixrodor.TVTest
{
	/// <summary>
	/// Values run from zero in declaration order and are cast straight from the low 16 bits, so
	/// reordering them changes the mapping.
	/// </summary>
	public enum PluginEvents
	{
		EVENT_PLUGINENABLE,
		EVENT_PLUGINSETTINGS,
		EVENT_CHANNELCHANGE,
		EVENT_SERVICECHANGE,
		EVENT_DRIVERCHANGE,
		EVENT_SERVICEUPDATE,
		EVENT_RECORDSTATUSCHANGE,
		EVENT_FULLSCREENCHANGE,
		EVENT_PREVIEWCHANGE,
		EVENT_VOLUMECHANGE,
		EVENT_STEREOMODECHANGE,
		EVENT_COLORCHANGE,
		EVENT_STANDBY,
		EVENT_COMMAND,
		EVENT_EXECUTE,
		EVENT_RESET,
		EVENT_STATUSRESET,
		EVENT_AUDIOSTREAMCHANGE,
		EVENT_SETTINGSCHANGE,
		EVENT_CLOSE,
		EVENT_STARTRECORD,
		EVENT_RELAYRECORD,
		EVENT_CONTROLLERFOCUS,
		EVENT_STARTUPDONE,
		EVENT_PROGRAMGUIDE_INITIALIZE,
		EVENT_PROGRAMGUIDE_FINALIZE,
		EVENT_PROGRAMGUIDE_COMMAND,
		EVENT_PROGRAMGUIDE_INITIALIZEMENU,
		EVENT_PROGRAMGUIDE_MENUSELECTED,
		EVENT_PROGRAMGUIDE_PROGRAM_DRAWBACKGROUND,	
		EVENT_PROGRAMGUIDE_PROGRAM_INITIALIZEMENU,	
		EVENT_PROGRAMGUIDE_PROGRAM_MENUSELECTED,	
		EVENT_TRAILER
	}
	
	[Flags]
	public enum PluginStatus
	{
		Enabled = 1<<0,
		Preview = 1<<1,
		Full = 1<<2,
		Mute = 1<<3,
		Silent = 1<<4,
		StandBy = 1<<5,
		StartUp = 1<<6,
		/// <summary>
		/// Covers all seven flag bits, 0 through 6.
		/// </summary>
		MASK = 0x7F,
	}
	public enum RecordingStatus
	{
		RECORD_STATUS_NOTRECORDING = 0,
		RECORD_STATUS_RECORDING = 1,
		RECORD_STATUS_PAUSED = 2,
		/// <summary>
		/// Two bits, read after shifting param1 right by 8.
		/// </summary>
		MASK = 3,
	}
}
