/*
 * Mutable holder for image width, height and bytes, plus template bytes and a length.
 */
namespace ZKBridge {
  class CapturePack {
    public int W, H;
    public byte[] Img;
    public byte[] Tpl; // fingerprint template
    public int Len;
  }
}
