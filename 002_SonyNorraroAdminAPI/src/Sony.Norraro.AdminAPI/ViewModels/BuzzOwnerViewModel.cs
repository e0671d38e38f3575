/*
 * Serializable account summary with an ID, a display name, an optional category ID and name, and a
 * market code.
 */
using System;

namespace Sony.Norraro.AdminAPI.ViewModels
{
    [Serializable]
    public class BuzzOwnerViewModel
    {
        public string AccountName { get; set; }
        public string AccountId { get; set; }
        public int? CategoryId { get; set; }
        public string CategoryName { get; set; }
        public string MarketCode { get; set; }
    }
}
