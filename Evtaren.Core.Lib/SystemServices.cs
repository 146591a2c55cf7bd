/*
 * System-level services cover part and machine-type lookups, plus a per-check machine type and
 * rate that also become the defaults for new checks. They also cover statistics, a queue of
 * operation logs written in batches, a background database schema upgrade, and starting or
 * stopping an external analysis program. The log queue, the upgrade thread and the analysis
 * process are static, so every instance in the process shares them. The locks guard the thread and
 * the process across concurrent callers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Evtaren.Dao.Entity;
using Evtaren.Dao.MySQL;
using Evtaren.Logging;
using Software;

namespace Evtaren.Core.Lib
{
    public class CheckPartsService
    {
        public ICheckPartsRepository CheckPartsRepository { get; set; }

        public virtual List<CheckParts> GetCheckParts()
        {
            return CheckPartsRepository.GetAll();
        }
    }

    /// <summary>
    /// 机型及其擦除区域
    /// </summary>
    public class MachineTypeService
    {
        public IMachineTypeRepository MachineTypeRepository { get; set; }

        public virtual List<MachineType> GetMachineTypes()
        {
            return MachineTypeRepository.GetAll();
        }

        public virtual OperationResult getErasermaskinfoByMguid(string mtype)
        {
            var machineType = MachineTypeRepository.Get(mtype);
            // A missing machine type and one with no mask both give QueryNull.
            if (string.IsNullOrEmpty(machineType?.erasermask))
                return new OperationResult(OperationResultType.QueryNull, string.Empty);
            return new OperationResult(OperationResultType.Success, string.Empty, machineType.erasermask);
        }

        public virtual OperationResult AddEraserMaskInfo(string machinetype, string erasermask)
        {
            if (string.IsNullOrEmpty(machinetype))
                return new OperationResult(OperationResultType.ParamError, string.Empty);
            MachineTypeRepository.Save(new MachineType { machinetype = machinetype, erasermask = erasermask });
            return new OperationResult(OperationResultType.Success, string.Empty);
        }
    }

    /// <summary>
    /// 影像、机型与倍率
    /// </summary>
    public class RoiService
    {
        /// <summary>
        /// Each name serves both as the check column to update and as the config key of the default
        /// for new checks.
        /// </summary>
        private const string MachineTypeKey = "machinetype";
        private const string RateKey = "check_rate";

        public IChecksRepository ChecksRepository { get; set; }
        public ISysConfigRepository SysConfigRepository { get; set; }

        /// <summary>
        /// 新检查默认的机型（最近一次设置的）
        /// </summary>
        public virtual string GetTempMachineType()
        {
            return SysConfigRepository.Get(MachineTypeKey) ?? string.Empty;
        }

        public virtual string GetTempRate()
        {
            return SysConfigRepository.Get(RateKey) ?? string.Empty;
        }

        public virtual OperationResult UpdateMachineType(Checks check)
        {
            return Update(check, MachineTypeKey, check.machinetype);
        }

        public virtual OperationResult UpdateMachineRate(Checks check)
        {
            return Update(check, RateKey, check.check_rate);
        }

        /// <summary>
        /// The config default changes only when the check row was updated, so an unknown check
        /// leaves the default as it was.
        /// </summary>
        private OperationResult Update(Checks check, string column, string value)
        {
            if (ChecksRepository.Update(check.guid, column, value, check.updator) == 0)
                return new OperationResult(OperationResultType.ValueNonExist, string.Empty);
            SysConfigRepository.Set(column, value);
            return new OperationResult(OperationResultType.Success, string.Empty);
        }

        public virtual List<Checks> GetChecks(string checkid)
        {
            return ChecksRepository.GetByCheckId(checkid);
        }

        /// <summary>
        /// 文件目录下该相对路径文件的 base64，不存在为空
        /// </summary>
        public virtual string GetImageWithRelativePath(string path)
        {
            string file = Context.FileDirectory + path;
            // A null or empty path, or a missing file, gives an empty string instead of an error.
            return !string.IsNullOrEmpty(path) && File.Exists(file) ? Convert.ToBase64String(File.ReadAllBytes(file)) : string.Empty;
        }
    }

    /// <summary>
    /// 统计
    /// </summary>
    public class StatisticsService
    {
        public IStatisticsRepository StatisticsRepository { get; set; }

        public virtual List<Statistics> GetWorkLoadData(Statistics statistics)
        {
            // Only the first search date is passed on; a null argument passes null.
            return StatisticsRepository.GetWorkLoad(statistics?.SearchDT1);
        }

        public virtual List<Statistics> GetWorkCensusData(Census census)
        {
            return StatisticsRepository.GetCensus(census ?? new Census());
        }
    }

    /// <summary>
    /// 操作日志：Flush 入队，ExecuteLogs 写入 operationlog；失败只记日志
    /// </summary>
    public class OperationService
    {
        /// <summary>
        /// Static, so logs queued by any instance are written by whichever ExecuteLogs call comes
        /// next.
        /// </summary>
        private static readonly ConcurrentQueue<OperationLog> _queue = new ConcurrentQueue<OperationLog>();

        public static string userName;

        public IOperationLogRepository OperationLogRepository { get; set; } = new OperationLogRepository();

        public virtual void Flush(OperationLog log)
        {
            _queue.Enqueue(log);
        }

        public virtual void ExecuteLogs()
        {
            var logs = new List<OperationLog>();
            // The queue is drained before writing; logs queued meanwhile wait for the next call.
            while (_queue.TryDequeue(out OperationLog log))
                logs.Add(log);
            try
            {
                // If the insert fails the error is logged, and the drained batch is not put back
                // on the queue.
                if (logs.Count > 0)
                    OperationLogRepository.Insert(logs);
            }
            catch (Exception ex)
            {
                Journal.Log.Error("OperationService.ExecuteLogs", ex);
            }
        }
    }

    /// <summary>
    /// 数据库结构更新
    /// </summary>
    public class UpdateDBService
    {
        private static readonly object _sync = new object();
        private static Thread _thread;

        public ISchemaRepository SchemaRepository { get; set; }

        /// <summary>
        /// 数据库结构版本是否低于程序所带脚本的版本
        /// </summary>
        public virtual bool NeedUpdateDBFirst()
        {
            // Compares the version recorded in the database with the number on the script's first
            // line.
            return SchemaRepository.GetVersion() < ScriptVersion(Script());
        }

        /// <summary>
        /// 更新待做或进行中
        /// </summary>
        public virtual bool NeedUpdateDB => _thread != null || NeedUpdateDBFirst();

        /// <summary>
        /// 启动一个后台线程执行脚本并记录版本；返回是否启动
        /// </summary>
        public virtual bool ThreadExcut()
        {
            lock (_sync)
            {
                // The check and the thread start both happen under the lock, so concurrent callers
                // cannot start two upgrades.
                if (_thread != null || !NeedUpdateDBFirst())
                    return false;
                // The repository is captured now, so changing the property later does not affect a
                // running upgrade.
                var repository = SchemaRepository;
                // A background thread, so it does not keep the process alive on shutdown.
                _thread = new Thread(() =>
                {
                    try
                    {
                        string script = Script();
                        // The script is read again inside the thread and passed to Run together
                        // with its own version number.
                        repository.Run(script, ScriptVersion(script));
                    }
                    catch (Exception ex)
                    {
                        Journal.Log.Error("UpdateDBService.ThreadExcut", ex);
                    }
                    finally
                    {
                        // Cleared on success and on failure alike, so a failed upgrade can be
                        // started again while NeedUpdateDBFirst still reports one.
                        _thread = null;
                    }
                }) { IsBackground = true };
                _thread.Start();
                return true;
            }
        }

        private static string Script()
        {
            using (var stream = typeof(ISchemaRepository).Assembly.GetManifestResourceStream("Evtaren.Dao.MySQL.schema.sql"))
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// 脚本首行 "-- version: n"
        /// </summary>
        private static int ScriptVersion(string script)
        {
            // Takes the text up to the first newline and parses what follows the first colon, e.g.
            // "-- version: 12" gives 12. Trim also removes a carriage return left by Windows line
            // endings.
            string first = script.Substring(0, script.IndexOf('\n'));
            return int.Parse(first.Substring(first.IndexOf(':') + 1).Trim());
        }
    }

    /// <summary>
    /// 分析服务
    /// </summary>
    public class SegService
    {
        private static readonly object _sync = new object();
        private static Process _process;

        /// <summary>
        /// 分析程序（配置 analysisProgram）未运行则启动，运行中则退出；Append 为现在是否运行
        /// </summary>
        public virtual OperationResult SimulationInvoke()
        {
            lock (_sync)
            {
                // A running program is killed and waited for, which makes each call a toggle
                // between starting and stopping.
                if (_process != null && !_process.HasExited)
                {
                    _process.Kill();
                    _process.WaitForExit();
                    _process = null;
                    return new OperationResult(OperationResultType.Success, "已停止", false);
                }
                // The configured path is taken relative to the application's base directory.
                string program = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigExtend.AppSetting("analysisProgram") ?? string.Empty);
                if (!File.Exists(program))
                    return new OperationResult(OperationResultType.ValueNonExist, "分析程序不存在", false);
                // The program runs in its own folder so it can find files placed beside it. The
                // Process is kept so the next call can stop it.
                _process = Process.Start(new ProcessStartInfo(program) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(program) });
                return new OperationResult(OperationResultType.Success, "已启动", true);
            }
        }
    }
}
