/*
 * Playback repeat settings, stored as fixed int values with 0 meaning none.
 */
namespace melvimex.DVDWriter { 
    public enum RepeatMode : int { 
        RepeatAll = 2,
        RepeatEach = 1,
        None = 0
    }
}
