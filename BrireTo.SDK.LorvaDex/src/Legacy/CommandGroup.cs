/*
 * Byte-sized group numbers for commands, running 0 to 26 with no gaps; the ten marker groups fill
 * 15 to 24, between the five event groups and Stream.
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

public enum CommandGroup : byte
{
    System = 0,
    SlmCurrent = 1,
    SlmHistory = 2,
    SlmOverall = 3,
    StatHistory = 4,
    StatOverall = 5,
    Oba11 = 6,
    Oba13 = 7,
    Dose1 = 8,
    Dose2 = 9,
    Event1 = 10,
    Event2 = 11,
    Event3 = 12,
    Event4 = 13,
    Event5 = 14,
    Marker1 = 15,
    Marker2 = 16,
    Marker3 = 17,
    Marker4 = 18,
    Marker5 = 19,
    Marker6 = 20,
    Marker7 = 21,
    Marker8 = 22,
    Marker9 = 23,
    Marker10 = 24,
    Stream = 25,
    InType = 26
}
