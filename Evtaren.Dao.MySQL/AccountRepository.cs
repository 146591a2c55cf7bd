/*
 * Data access for accounts, user profiles, permissions, system settings, check parts, machine
 * types, operation logs and the schema version. Each repository is a thin layer that sends
 * parameterized SQL through the MySqlRepositoryBase helpers Query, QueryFirst, Execute,
 * ExecuteInTransaction and Open. An account spans two tables joined on AccountID: accounts holds
 * the password and the lock and active flags, and userinfo holds the profile. Several writes are
 * MySQL upserts that depend on a unique key. SchemaRepository lets a caller read the stored schema
 * version, run a migration script, and then record the new version in sysconfig.
 */
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Evtaren.Dao.Entity;

namespace Evtaren.Dao.MySQL
{
    /// <summary>
    /// Several methods take an Accounts object and read AccountID, Updator and UpdateTime from it
    /// rather than taking separate arguments.
    /// </summary>
    public interface IAccountRepository
    {
        Accounts GetAccount(string accountId);
        UserInfo GetUserInfo(string accountId);
        List<UserInfo> GetUserList(UserInfo filter);
        void AddErrorCount(string accountId);
        int SetLocked(Accounts account, bool locked);
        int SetActive(string accountId, bool active);
        int SetPassword(Accounts account, bool initial);
        int UpdateProfile(UserInfo info);
        int UpdateUser(UserInfo info);
        void InsertUser(UserInfo info, Accounts account);
    }

    public class AccountRepository : MySqlRepositoryBase, IAccountRepository
    {
        /// <summary>
        /// Every userinfo column plus the two account flags, so UserInfo rows read from the join
        /// carry IsActive and IsLocked from accounts; both GetUserInfo and GetUserList use it.
        /// </summary>
        private const string UserColumns = "u.*, a.IsActive, a.IsLocked";

        public Accounts GetAccount(string accountId)
        {
            return QueryFirst<Accounts>("SELECT * FROM accounts WHERE AccountID = @accountId", new { accountId });
        }

        public UserInfo GetUserInfo(string accountId)
        {
            // This is an inner join, so an account without a userinfo row, or a userinfo row
            // without an account, produces no result here.
            return QueryFirst<UserInfo>($"SELECT {UserColumns} FROM userinfo u JOIN accounts a ON a.AccountID = u.AccountID WHERE u.AccountID = @accountId", new { accountId });
        }

        public List<UserInfo> GetUserList(UserInfo filter)
        {
            // Seeded with an always-true condition so the joined WHERE stays valid when no filter
            // is set, which lists every user.
            var where = new List<string> { "1 = 1" };
            // AccountID and UserName match as substrings: a UserName filter of "ab" builds LIKE
            // '%ab%'. The remaining filters are exact matches.
            if (!string.IsNullOrEmpty(filter.AccountID)) where.Add("u.AccountID LIKE CONCAT('%', @AccountID, '%')");
            if (!string.IsNullOrEmpty(filter.UserName)) where.Add("u.UserName LIKE CONCAT('%', @UserName, '%')");
            if (!string.IsNullOrEmpty(filter.Gender)) where.Add("u.Gender = @Gender");
            if (!string.IsNullOrEmpty(filter.Department)) where.Add("u.Department = @Department");
            // Nullable filters apply only when set; an IsActive of false still filters, and
            // returns only inactive accounts.
            if (filter.JurisdictionLevel.HasValue) where.Add("u.JurisdictionLevel = @JurisdictionLevel");
            if (filter.IsActive.HasValue) where.Add("a.IsActive = @IsActive");
            // The whole filter object is the parameter source, so each @name resolves to the
            // UserInfo property of that name; oldest users come first.
            return Query<UserInfo>($"SELECT {UserColumns} FROM userinfo u JOIN accounts a ON a.AccountID = u.AccountID WHERE {string.Join(" AND ", where)} ORDER BY u.CreateTime", filter);
        }

        /// <summary>
        /// 错误次数加一，满五次锁定
        /// </summary>
        public void AddErrorCount(string accountId)
        {
            // MySQL evaluates SET assignments left to right, so IsLocked is computed from the
            // ErrorCount before this increment. Going from 4 to 5 leaves the account unlocked,
            // going from 5 to 6 locks it, and each later call keeps it locked.
            Execute("UPDATE accounts SET IsLocked = (ErrorCount + 1 > 5), ErrorCount = ErrorCount + 1 WHERE AccountID = @accountId", new { accountId });
        }

        public int SetLocked(Accounts account, bool locked)
        {
            // Locking keeps the error count, while unlocking resets it to 0, so AddErrorCount
            // starts again from zero after an unlock.
            return Execute("UPDATE accounts SET IsLocked = @locked, ErrorCount = IF(@locked, ErrorCount, 0), Updator = @Updator, UpdateTime = @UpdateTime WHERE AccountID = @AccountID",
                new { locked, account.Updator, account.UpdateTime, account.AccountID });
        }

        public int SetActive(string accountId, bool active)
        {
            // Only IsActive changes; unlike SetLocked, this leaves Updator and UpdateTime as they
            // were.
            return Execute("UPDATE accounts SET IsActive = @active WHERE AccountID = @accountId", new { accountId, active });
        }

        public int SetPassword(Accounts account, bool initial)
        {
            // The row matches by AccountID or by Guid, so a caller that knows only one can leave
            // the other null; initial is written to IsInitial.
            return Execute("UPDATE accounts SET Password = @Password, IsInitial = @initial, Updator = @Updator, UpdateTime = @UpdateTime WHERE AccountID = @AccountID OR Guid = @Guid",
                new { account.Password, initial, account.Updator, account.UpdateTime, account.AccountID, account.Guid });
        }

        public int UpdateProfile(UserInfo info)
        {
            // Updates a subset of profile columns and locates the row by Guid rather than
            // AccountID; JurisdictionLevel, HeadPath and the account flags are left to UpdateUser.
            return Execute(@"UPDATE userinfo SET UserName = @UserName, Gender = @Gender, Birthday = @Birthday, Professional = @Professional,
                Department = @Department, Cell_Phone = @Cell_Phone, Updator = @Updator, UpdateTime = @UpdateTime WHERE Guid = @Guid", info);
        }

        public int UpdateUser(UserInfo info)
        {
            using (var connection = Open())
            {
                // A null IsActive keeps the stored value through IFNULL, while IsLocked is always
                // written.
                connection.Execute("UPDATE accounts SET IsLocked = @IsLocked, IsActive = IFNULL(@IsActive, IsActive), Updator = @Updator, UpdateTime = @UpdateTime WHERE AccountID = @AccountID", info);
                // The two updates run one after the other on this connection, and the returned
                // count is that of the userinfo update only.
                return connection.Execute(@"UPDATE userinfo SET UserName = @UserName, JurisdictionLevel = @JurisdictionLevel, Gender = @Gender, Birthday = @Birthday,
                    HeadPath = @HeadPath, Professional = @Professional, Department = @Department, Cell_Phone = @Cell_Phone, Workload = @Workload,
                    CheckTime = @CheckTime, GoodAt = @GoodAt, Detail = @Detail, Remarks = @Remarks, Updator = @Updator, UpdateTime = @UpdateTime
                    WHERE AccountID = @AccountID", info);
            }
        }

        public void InsertUser(UserInfo info, Accounts account)
        {
            // The accounts row is listed ahead of the userinfo row that shares its AccountID.
            // ErrorCount always starts at 0, whatever the Accounts object holds.
            ExecuteInTransaction(
                (@"INSERT INTO accounts (AccountID, Guid, Password, IsActive, IsLocked, IsInitial, ErrorCount, Updator, UpdateTime)
                   VALUES (@AccountID, @Guid, @Password, @IsActive, @IsLocked, @IsInitial, 0, @Updator, @UpdateTime)", account),
                (@"INSERT INTO userinfo (Guid, AccountID, UserName, JurisdictionLevel, Gender, Birthday, HeadPath, Professional, Department, Cell_Phone,
                   Workload, CheckTime, GoodAt, Detail, Creator, CreateTime, Updator, UpdateTime, Remarks)
                   VALUES (@Guid, @AccountID, @UserName, @JurisdictionLevel, @Gender, @Birthday, @HeadPath, @Professional, @Department, @Cell_Phone,
                   @Workload, @CheckTime, @GoodAt, @Detail, @Creator, @CreateTime, @Updator, @UpdateTime, @Remarks)", info));
        }
    }

    public interface IPermissionsRepository
    {
        List<Permissions> GetPermissions(string permissionName);
    }

    public class PermissionsRepository : MySqlRepositoryBase, IPermissionsRepository
    {
        public List<Permissions> GetPermissions(string permissionName)
        {
            // A null permissionName makes the first condition true and returns every permission;
            // any other value must match exactly. Rows are ordered by Level.
            return Query<Permissions>("SELECT * FROM permissions WHERE @permissionName IS NULL OR PermissionName = @permissionName ORDER BY Level", new { permissionName });
        }
    }

    public interface ISysConfigRepository
    {
        string Get(string name);
        void Set(string name, string value);
    }

    public class SysConfigRepository : MySqlRepositoryBase, ISysConfigRepository
    {
        public string Get(string name)
        {
            return QueryFirst<string>("SELECT value FROM sysconfig WHERE name = @name", new { name });
        }

        public void Set(string name, string value)
        {
            // This upsert relies on name being a primary or unique key of sysconfig, so setting an
            // existing name overwrites its value instead of adding a row.
            Execute("INSERT INTO sysconfig (name, value) VALUES (@name, @value) ON DUPLICATE KEY UPDATE value = @value", new { name, value });
        }
    }

    public interface ICheckPartsRepository
    {
        List<CheckParts> GetAll();
    }

    public class CheckPartsRepository : MySqlRepositoryBase, ICheckPartsRepository
    {
        public List<CheckParts> GetAll()
        {
            return Query<CheckParts>("SELECT * FROM checkparts ORDER BY guid");
        }
    }

    public interface IMachineTypeRepository
    {
        List<MachineType> GetAll();
        MachineType Get(string machinetype);
        void Save(MachineType machineType);
    }

    public class MachineTypeRepository : MySqlRepositoryBase, IMachineTypeRepository
    {
        public List<MachineType> GetAll()
        {
            return Query<MachineType>("SELECT * FROM machinetype ORDER BY machinetype");
        }

        public MachineType Get(string machinetype)
        {
            return QueryFirst<MachineType>("SELECT * FROM machinetype WHERE machinetype = @machinetype", new { machinetype });
        }

        public void Save(MachineType machineType)
        {
            // Keyed on machinetype: saving an existing type only replaces its erasermask.
            Execute("INSERT INTO machinetype (machinetype, erasermask) VALUES (@machinetype, @erasermask) ON DUPLICATE KEY UPDATE erasermask = @erasermask", machineType);
        }
    }

    public interface IOperationLogRepository
    {
        void Insert(IEnumerable<OperationLog> logs);
    }

    public class OperationLogRepository : MySqlRepositoryBase, IOperationLogRepository
    {
        public void Insert(IEnumerable<OperationLog> logs)
        {
            // Given a list, Dapper runs the INSERT once per element. ToList enumerates the logs
            // once beforehand, and an empty sequence inserts nothing.
            Execute(@"INSERT INTO operationlog (UserName, Controller, Action, Method, Message, Response, Exception, Level, CreateTime)
                VALUES (@UserName, @Controller, @Action, @Method, @Message, @Response, @Exception, @Level, @CreateTime)", logs.ToList());
        }
    }

    public interface ISchemaRepository
    {
        int GetVersion();
        void Run(string script, int version);
    }

    public class SchemaRepository : MySqlRepositoryBase, ISchemaRepository
    {
        /// <summary>
        /// 数据库结构版本，尚无表时为 0
        /// </summary>
        public int GetVersion()
        {
            using (var connection = Open())
            {
                // Checks information_schema for a sysconfig table in the current database before
                // reading from it, since a fresh database has no such table to query.
                if (connection.ExecuteScalar<int>("SELECT COUNT(*) FROM information_schema.tables WHERE table_schema = DATABASE() AND table_name = 'sysconfig'") == 0)
                    return 0;
                // A missing schema_version row yields null, and a non-numeric value fails
                // TryParse; both report version 0, the same as an empty database.
                return int.TryParse(connection.ExecuteScalar<string>("SELECT value FROM sysconfig WHERE name = 'schema_version'"), out int version) ? version : 0;
            }
        }

        public void Run(string script, int version)
        {
            using (var connection = Open())
            {
                // The version is written only after the script has run on the same connection. If
                // the script throws, the stored version is unchanged and GetVersion still reports
                // the old one.
                connection.Execute(script);
                // Stored as text to match GetVersion, which reads the value as a string and parses
                // it.
                connection.Execute("INSERT INTO sysconfig (name, value) VALUES ('schema_version', @version) ON DUPLICATE KEY UPDATE value = @version", new { version = version.ToString() });
            }
        }
    }
}
