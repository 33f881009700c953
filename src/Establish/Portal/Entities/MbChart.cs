/*
 * Holds one chart's stored values and its item list as plain get/set properties with no logic;
 * MbChartRepository fills it in _mapper and writes it back in _unmapper.
 */
using System;
using System.Collections.Generic;

namespace Establish.Portal.Entities
{
    public class MbChart
    {
        private int _chartId;
        private int _pageId;
        private int _rangeId;
        private int _tabId;
        private int _showTitle;
        private string _title;
        private string _type;
        private int _exchange;
        private int _ind;
        private string _style;

        /// <summary>
        /// Null until set. MbChartRepository.Save and Delete treat null as no items, while its
        /// _mapper always assigns a list.
        /// </summary>
        private List<MbChartItem> _items;

        /// <summary>
        /// ChartId links the chart to its items; Save overwrites it with the value read back after
        /// the chart row is stored.
        /// </summary>
        public int ChartId { get => _chartId; set => _chartId = value; }
        public int PageId { get => _pageId; set => _pageId = value; }
        public int RangeId { get => _rangeId; set => _rangeId = value; }
        public int TabId { get => _tabId; set => _tabId = value; }
        public int ShowTitle { get => _showTitle; set => _showTitle = value; }
        public string Title { get => _title; set => _title = value; }
        public string Type { get => _type; set => _type = value; }
        public int Exchange { get => _exchange; set => _exchange = value; }
        public int Ind { get => _ind; set => _ind = value; }
        public string Style { get => _style; set => _style = value; }
        public List<MbChartItem> Items { get => _items; set => _items = value; }
        public MbChart()
        { }
    }
}
