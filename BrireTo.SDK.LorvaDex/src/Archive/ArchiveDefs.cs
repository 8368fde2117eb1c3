/*
 * Archive direction, and Valid, Invalid or Null status codes for OLE currency and dates.
 */
namespace BrireTo.SDK.LorvaDex.Archive;

public enum ArchiveOp { Load, Store };

public enum OleCurrencyStatus { Valid = 0, Invalid = 1, Null = 2 };
public enum OleDateTimeStatus { Valid = 0, Invalid = 1, Null = 2 };
