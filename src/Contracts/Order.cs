/*
 * The top-level JSON payload: a licence key plus its bills.
 */
using System.Collections.Generic;

namespace EvotorIikoPlugin.Contracts
{
    public class Order
    {
        public string LicenseKey { get; set; }
        public List<Bill> Bills { get; } = new List<Bill>();
    }
}
