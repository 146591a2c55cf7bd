/*
 * Static helpers that give each call its own MySqlConnection, built from the decrypted "mysql"
 * connection string and opened at once. Each helper runs one Dapper command and then disposes the
 * connection, so no connection is shared between calls.
 */
using System.Collections.Generic;
using System.Linq;
using Dapper;
using MySqlConnector;
using Software;
using Software.Encrypt;

namespace Evtaren.Dao.MySQL
{
    /// <summary>
    /// 数据库访问基类，连接串取自配置 "mysql"（可加密保存）
    /// </summary>
    public abstract class MySqlRepositoryBase
    {
        protected static MySqlConnection Open()
        {
            var connection = new MySqlConnection(DESEncrypt.UNCheckContString(ConfigExtend.ConnectionStrings("mysql")));
            connection.Open();
            return connection;
        }

        protected static List<T> Query<T>(string sql, object param = null)
        {
            // ToList finishes reading all rows before the using block closes the connection.
            using (var connection = Open())
                return connection.Query<T>(sql, param).ToList();
        }

        protected static T QueryFirst<T>(string sql, object param = null)
        {
            // With zero rows this gives default(T), which is null for classes.
            using (var connection = Open())
                return connection.QueryFirstOrDefault<T>(sql, param);
        }

        protected static int Execute(string sql, object param = null)
        {
            using (var connection = Open())
                return connection.Execute(sql, param);
        }

        /// <summary>
        /// 在一个事务中依次执行
        /// </summary>
        protected static void ExecuteInTransaction(params (string sql, object param)[] commands)
        {
            using (var connection = Open())
            using (var transaction = connection.BeginTransaction())
            {
                // If any command throws, Commit is skipped and disposing the transaction rolls
                // back every earlier command; with no commands, an empty transaction is committed.
                foreach (var command in commands)
                    connection.Execute(command.sql, command.param, transaction);
                transaction.Commit();
            }
        }
    }
}
