/*
 * Daemon command codes numbered from 1, each implicit member one above the one before it, so
 * SslHandshake is 37. Inserting or reordering a member would shift every later code.
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

public enum SbcDeamonCommand
{
	SocketActive = 1,
	Reset,
	LastErrorText,
	WriteBuffer,
	ReadBuffer,
	ShutDown,
	E831Ready,
	TextForError,
	GetFile,
	ReadAndAllocateBuffer,
	RebootAndWait,
	UploadRom,
	DeleteRom,
	UpdateFirmware,
	Reboot,
	BeginTransaction,
	EndTransaction,
	GetDataBlock,
	GetVersion,
	WriteBufferVariableAck,
	TestBlock,
	G3Connect,
	G3Disconnect,
	ThreadedTestBlock,
	HeartBeat,
	IsInBootMode,
	GetStatus,
	Format,
	BlockSettings,
	UploadSbcDaemon,
	UpdateSbcDaemon,
	DeleteSbcDaemon,
	GetFileNames,
	GetFileByIndex,
	SendPassword,
	SendPasswordStatus,
	SslHandshake,
	/// <summary>
	/// DoPing is set explicitly to 39, so no member has the value 38.
	/// </summary>
	DoPing = 39
}
