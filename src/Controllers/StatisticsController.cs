/*
 * Post-only statistics endpoints that pass filter objects to StatisticsService. The workload query
 * first turns a period keyword in SearchStr1 into a start date in SearchDT1. An empty workload
 * result is replaced by a single localized placeholder row, so a successful call returns at least
 * one row.
 */
using Evtaren.Api.Attributes;
using Evtaren.Api.Models;
using Evtaren.Api.Modules;
using Evtaren.Core.Lib;
using Evtaren.Dao.Entity;
using Newtonsoft.Json;
using Software;
using Software.Encrypt;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Http;

namespace Evtaren.Api.Controllers
{
    /// <summary>
    /// 统计 控制器
    /// </summary>
    public class StatisticsController : ApiController
    {
        /// <summary>
        /// 统计数据 服务对象
        /// </summary>
        public StatisticsService statisticsService { get; set; }
        /// <summary>
        /// 工作量统计 数据
        /// </summary>
        /// <param name="statistics"></param>
        /// <returns></returns>
        [Route("api/workload")]
        [Trace(Message = "查询工作量统计页面中的数据")]
        [HttpPost]
        public object GetWorkLoadData(Statistics statistics)
        {

            if (statistics != null && !string.IsNullOrEmpty(statistics.SearchStr1))
            {
                // "all", an unrecognized keyword, or a null or empty SearchStr1 leaves SearchDT1
                // exactly as it was posted.
                if (statistics.SearchStr1 != "all")
                {
                    switch (statistics.SearchStr1)
                    {
                        case "week":
                            // Formatting as yyyy-MM-dd and parsing back drops the time of day, so
                            // a call made at 15:30 yields midnight of the day seven days earlier;
                            // month and year work the same way.
                            statistics.SearchDT1 = Convert.ToDateTime(DateTime.Now.AddDays(-7).ToString("yyyy-MM-dd"));
                            break;
                        case "month":
                            statistics.SearchDT1 = Convert.ToDateTime(DateTime.Now.AddMonths(-1).ToString("yyyy-MM-dd"));
                            break;
                        case "year":
                            statistics.SearchDT1 = Convert.ToDateTime(DateTime.Now.AddYears(-1).ToString("yyyy-MM-dd"));
                            break;
                    }
                }
            }
            List<Statistics> list = this.statisticsService.GetWorkLoadData(statistics);
            if (list.Count <= 0)
            {
                // In the placeholder row, Key1 holds the localized nodatas text, Key2 is "no", and
                // all three values are zero.
                list.Add(new Statistics() { Key1 = Language.Default["nodatas"], Key2 = "no", Value1 = 0, Value2 = 0, Value3 = 0 });//没有数据
            }
            return list;
        }
        /// <summary>
        /// 数据统计
        /// </summary>
        /// <param name="census"></param>
        /// <returns></returns>
        [Route("api/workCensus")]
        [Trace(Message = "查询数据统计页面中的数据")]
        [HttpPost]
        public object GetWorkCensusData(Census census)
        {
            // The census filter is passed straight through, with none of the period-keyword
            // handling used by the workload query.
            return this.statisticsService.GetWorkCensusData(census);
        }
    }
}
