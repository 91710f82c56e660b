/*
 * Mutable value type of ten unsigned fields and one signed int.
 */
namespace TorviTia

{
    public struct SmfTrack
    {
        public uint tclock, tsize, tptr, nptr, rsb;
        public uint status, d1, d2, sz, tflag;
        public int d_time;
    }
    
}
