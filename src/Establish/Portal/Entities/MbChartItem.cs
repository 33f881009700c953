/*
 * Holds one chart item's stored values as plain properties; ChartId ties the item to its MbChart
 * and is set by MbChartRepository.Save before the item is stored.
 */
using System;

namespace Establish.Portal.Entities
{
    public class MbChartItem
    {
        private int _itemId;
        private int _chartId;
        private int _rtfId;
        private string _title;
        private string _type;

        public int ItemId { get => _itemId; set => _itemId = value; }
        public int ChartId { get => _chartId; set => _chartId = value; }
        public int RtfId { get => _rtfId; set => _rtfId = value; }
        public string Title { get => _title; set => _title = value; }
        public string Type { get => _type; set => _type = value; }
        public MbChartItem()
        { }

    }
}
