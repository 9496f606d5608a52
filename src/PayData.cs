/*
 * Holds the RRN and ca of an approved payment, stored as rollback data for later returns.
 */
using System;

namespace Resto.Front.Api.EvreLixBankPlugin {
    public class PayData {
        public string rrn { set; get; }
        public string ca { set; get; }
        public override string ToString() {
            return String.Format("rrn:{0}, ca:{1}", rrn, ca);
        }

    }
}
