/*
 * The bill sent for one order: the waiter or courier name, the open time, the amount paid,
 * identifiers and the dishes that ToBill fills. Time is written through a custom converter.
 */
using System;
using System.Collections.Generic;
using EvotorIikoPlugin.Common.Converters;
using Newtonsoft.Json;

namespace EvotorIikoPlugin.Contracts
{
    public class Bill
    {
        public string Waiter { get; set; }

        [JsonConverter(typeof(MySqlDateTimeConverter))]
        public DateTime Time { get; set; }

        public float FullSum { get; set; }


        public Guid Id { get; set; }
        public int Number { get; set; }

        public float Discount { get; set; }

        public List<Dish> Dishes { get; } = new List<Dish>();
    }
}
