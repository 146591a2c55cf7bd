/*
 * Carries one check image for display, together with a list of eraser rectangles whose four
 * coordinates come back rounded whenever they are read.
 */
using System;
using System.Collections.Generic;
using System.Web.Http.Controllers;

namespace Evtaren.Api.Models
{
    /// <summary>
    /// 页面展示中
    /// </summary>
    public class checkImgViewModel
    {
        public string guid { get; set; }
        public string checkid { get; set; }
        public string resultid { get; set; }
        public string imagepath { get; set; }
        public string imagebase64 { get; set; }
        public string userid { get; set; }
        public string checkpart { get;  set; }
        public List<EraserPiontsViewModel> list { get; set; }
    }

    public class EraserPiontsViewModel
    {
        private double _startX;
        public double startX
        {
            // The full value is stored but returned rounded to two decimals, so 12.3456 reads as
            // 12.35; midpoints go to even under the default Math.Round, so 0.125 reads as 0.12.
            // endX, startY and endY behave the same way.
            get { return Math.Round(_startX,2); }
            set { _startX = value; }
        }
        private double _endX;
        public double endX
        {
            get { return Math.Round(_endX,2); }
            set { _endX = value; }
        }
        private double _startY;
        public double startY { get { return Math.Round(_startY,2); } set { _startY = value; } }
        private double _endY;
        public double endY { get { return Math.Round(_endY,2); } set { _endY = value; } }

        /// <summary>
        /// Unlike the four coordinates, scale is returned unrounded.
        /// </summary>
        private double _scale;

        public double scale { get { return _scale; } set { _scale = value; } }

    }

}
