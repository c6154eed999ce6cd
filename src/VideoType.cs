/*
 * Video standard; NTSC is 0, so default(VideoType) is NTSC.
 */
namespace melvimex.DVDWriter { 
    public enum VideoType { 
        PAL = 1,
        NTSC = 0
    }
}
