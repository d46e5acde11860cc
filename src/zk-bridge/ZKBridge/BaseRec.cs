/*
 * Plain record pairing a string Id with template bytes and a row of arbitrary values keyed by
 * string.
 */
using System.Collections.Generic;
namespace ZKBridge {
  class BaseRec {
    public string Id { get; set; }
    public byte[] Tpl { get; set; }
    public Dictionary<string,object> Row { get; set; }
  }
}
