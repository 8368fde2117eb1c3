// 013's copies of the classes 024 (LorvaDex) builds are out of this build; its own files use 024's.
global using BrireTo.SDK.LorvaDex.Core;
global using BrireTo.SDK.LorvaDex.Legacy;
global using BrireTo.SDK.LorvaDex.Interface;
global using BrireTo.SDK.LorvaDex.Archive;
global using BrireTo.SDK.LorvaDex.MetaData;
global using BrireTo.SDK.LorvaDex.Exceptions;
global using BrireTo.SDK.LorvaDex.Services;
global using BrireTo.SDK.LorvaDex.Utilities;
