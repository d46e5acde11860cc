/*
 * Holds the same five values as CapturePack, with Tpl and Len as fields and the image values as
 * auto-properties.
 */
namespace ZKBridge {
  class CaptureResult {
    public byte[] Tpl;
    public int Len;
    public byte[] Img { get; set; }
    public int W { get; set; }
    public int H { get; set; }
  }
}
