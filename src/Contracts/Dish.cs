/*
 * A line item with its nested modifiers, also stored as Dish objects.
 */
using System;
using System.Collections.Generic;

namespace EvotorIikoPlugin.Contracts
{
    public class Dish
    {
        public Guid ProductId { get; set; }

        public string ProductName { get; set; }

        public float Price { get; set; }

        public float Amount { get; set; }

        public float ResultSum => Price * Amount;


        /// <summary>
        /// The fraction discounted, rounded to four places: Price 100, Amount 2 and ResultWDiscount
        /// 150 give 1 - 150/200 = 0.25, while a zero ResultSum yields 1.
        /// </summary>
        public float Discount => (float) Math.Round(ResultSum == 0
            ? 1
            : 1 - ResultWDiscount / ResultSum, 4);

        public float ResultWDiscount { get; set; }

        public List<Dish> Modifiers { get; } = new List<Dish>();
    }
}
