/*
 * Room role: None (0), Tx (1) or Rx (2).
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

public enum RoomType
{
	None,
	Tx,
	Rx
}
