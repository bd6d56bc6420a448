// Stand-in: the marketplaces' own order databases cannot be reached from here. This store holds
// the orders "placed on the platform" that the platform stand-ins answer from; the tests fill
// it through Add, and everything a stand-in receives as a report or push is kept
// in Received.
using System;
using System.Collections.Generic;
using System.Linq;

namespace PlatformStubs
{
    /// <summary>
    /// One order as the platform itself holds it.
    /// </summary>
    public class PlatformOrder
    {
        public int PlatformID { get; set; }
        /// <summary>Platform order number (tid, order id, package id).</summary>
        public string OrderNo { get; set; }
        /// <summary>Shop id the order belongs to (KSCustomer_ID), for services keyed by shop.</summary>
        public string KSCustomerID { get; set; }
        /// <summary>Order address id: Taobao/JD OAID, 1688 caid.</summary>
        public string Oaid { get; set; }
        public string ReceiverName { get; set; }
        public string ReceiverMobile { get; set; }
        public string ReceiverPhone { get; set; }
        public string ReceiverAddress { get; set; }
        /// <summary>District and town that 1688 answers apart from the address; blank when not given.</summary>
        public string ReceiverArea { get; set; }
        public string ReceiverTown { get; set; }
        /// <summary>Virtual (privacy) mobile "1xxxxxxxxxx-1234" given out instead of the real one.</summary>
        public string VirtualMobile { get; set; }
        /// <summary>Trade status, for example TRADE_FINISHED.</summary>
        public string TradeStatus { get; set; }
    }

    public static class PlatformOrderStore
    {
        private static readonly List<PlatformOrder> orders = new List<PlatformOrder>();

        /// <summary>What the stand-ins received as reports and pushes: (what, payload).</summary>
        public static readonly List<KeyValuePair<string, object>> Received = new List<KeyValuePair<string, object>>();

        public static void Add(PlatformOrder order)
        {
            lock (orders)
            {
                orders.Add(order);
            }
        }

        public static void Clear()
        {
            lock (orders)
            {
                orders.Clear();
                Received.Clear();
            }
        }

        public static PlatformOrder Find(int platformID, string orderNo)
        {
            lock (orders)
            {
                return orders.FirstOrDefault(o => o.PlatformID == platformID && o.OrderNo == (orderNo ?? "").Trim());
            }
        }

        public static PlatformOrder FindByOaid(int platformID, string oaid)
        {
            lock (orders)
            {
                return string.IsNullOrWhiteSpace(oaid) ? null : orders.FirstOrDefault(o => o.PlatformID == platformID && o.Oaid == oaid);
            }
        }

        public static List<PlatformOrder> OfShop(int platformID, string ksCustomerID)
        {
            lock (orders)
            {
                return orders.Where(o => o.PlatformID == platformID && o.KSCustomerID == ksCustomerID).ToList();
            }
        }

        public static void Receive(string what, object payload)
        {
            lock (orders)
            {
                Received.Add(new KeyValuePair<string, object>(what, payload));
            }
        }
    }
}
