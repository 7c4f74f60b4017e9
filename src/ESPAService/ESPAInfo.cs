/*
 * Raw ESPA frame as bytes: a header, then an ordered list of data identifier and data pairs.
 */
using System.Collections.Generic;

namespace ESPAService {
    public class ESPAInfo {
        public byte[] Header { get; set; }
        public List<ESPAInfoData> ESPAInfoData { get; set; } = new List<ESPAInfoData>();
    }

    public class ESPAInfoData {
        public byte[] DataIdentifier { get; set; }
        public byte[] Data { get; set; }
    }
}
