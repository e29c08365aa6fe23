namespace Brimeto.LORVAREL.GNSS
{
  /// <summary>
  /// Decodes TSIP2 frames: the same framing as STIM, but the size and checksum fields carry the
  /// high part first, as TSIP2OutputFramer writes them.
  /// </summary>
  public class TSIP2Decoder : STIMDecoder
  {
    protected override int SixBitField(byte first, byte second)
    {
      return first << 5 | second >> 1;
    }
  }
}
