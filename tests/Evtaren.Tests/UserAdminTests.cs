/*
 * Exercises account administration as admin: listing and fetching users, saving with account-id
 * rules and refusal of an existing account, resetting passwords, locking and unlocking, and the
 * permission levels. Users come from the fixture's CreateUser with the account id as password, so
 * outcomes are checked both in the answers and by signing in through the token endpoint. Each test
 * uses its own account names because the database is shared with the rest of the collection.
 */
using System.Linq;
using System.Net;
using Xunit;
using static Evtaren.Tests.ProgramFixture;

namespace Evtaren.Tests
{
    /// <summary>User administration through UserController.</summary>
    [Collection("program")]
    public class UserAdminTests
    {
        private readonly ProgramFixture _program;
        private readonly string _admin;

        public UserAdminTests(ProgramFixture program)
        {
            _program = program;
            _admin = program.TokenOf("admin", "admin");
        }

        [Fact]
        public void UserListAndOneUser()
        {
            _program.CreateUser("listuser1");
            // AccountID acts as a filter, so "listuser" matches listuser1; draw is echoed back
            // unchanged.
            var list = _program.Post("api/userlist", new { draw = 7, AccountID = "listuser" }, _admin);
            Assert.Equal(7, (int)list["draw"]);
            var user = Assert.Single(list["list"]);
            Assert.Equal("listuser1", (string)user["accountID"]);
            Assert.True((bool)user["isActive"]);
            Assert.False((bool)user["isLocked"]);
            // oneuser answers the same guid as the list row.
            Assert.Equal((string)user["guid"], (string)_program.Post("api/oneuser", new { AccountID = "listuser1" }, _admin)["guid"]);
        }

        [Fact]
        public void SaveUserCreatesUpdatesAndRefuses()
        {
            // "ab" has two characters, under the 3 to 12 rule, so ParamError comes back with that
            // rule as its message.
            var result = _program.Post("api/saveuser", new { AccountID = "ab", UserName = "测试用户", Jurisdiction = "医生" }, _admin);
            Assert.Equal(ParamError, (int)result["resultType"]);
            Assert.Equal("登录账号为3到12位字母或数字", (string)result["message"]);

            _program.CreateUser("saveuser1");
            Assert.Equal("5", (string)_program.SignIn("saveuser1", "saveuser1").body["message"]);
            // Saving an existing AccountID without Creator is refused with Error.
            result = _program.Post("api/saveuser", new { AccountID = "saveuser1", UserName = "测试用户", Jurisdiction = "医生" }, _admin);
            Assert.Equal(Error, (int)result["resultType"]);

            // an existing user is saved back with the creator it was listed with
            result = _program.Post("api/saveuser", new { AccountID = "saveuser1", UserName = "李主任", Jurisdiction = "管理员", Creator = "admin" }, _admin);
            Assert.Equal(Success, (int)result["resultType"]);
            var user = _program.Post("api/oneuser", new { AccountID = "saveuser1" }, _admin);
            Assert.Equal("李主任", (string)user["userName"]);
            // Jurisdiction 管理员 gives level 2, while a doctor made by CreateUser has level 3.
            Assert.Equal(2, (int)user["jurisdictionLevel"]);
        }

        [Fact]
        public void ResetPasswordsToAccountIds()
        {
            _program.CreateUser("resetuser1");
            _program.CreateUser("resetuser2");
            // Both passwords are set to MD5('other') in the database, so the sign-ins below pass
            // only if the reset took effect; IDs is comma-separated.
            Sql("UPDATE accounts SET Password = MD5('other') WHERE AccountID LIKE 'resetuser%'");
            var result = _program.Post("api/resetuserpsw", new { IDs = "resetuser1,resetuser2" }, _admin);
            Assert.Equal(Success, (int)result["resultType"]);
            Assert.Equal(HttpStatusCode.OK, _program.SignIn("resetuser1", "resetuser1").status);
            Assert.Equal(HttpStatusCode.OK, _program.SignIn("resetuser2", "resetuser2").status);
        }

        [Fact]
        public void LockAndUnlockAccounts()
        {
            _program.CreateUser("lockuser2");
            Assert.Equal(Success, (int)_program.Post("api/lockaccount", new { AccountID = "lockuser2" }, _admin)["resultType"]);
            // A locked account is refused with 6, the same code as a lockout after wrong
            // passwords.
            Assert.Equal("6", (string)_program.SignIn("lockuser2", "lockuser2").body["error_description"]);
            Assert.Equal(Success, (int)_program.Post("api/unlockaccount", new { AccountID = "lockuser2" }, _admin)["resultType"]);
            Assert.Equal(HttpStatusCode.OK, _program.SignIn("lockuser2", "lockuser2").status);

            // An empty AccountID answers ServerException rather than ParamError, for both lock and
            // unlock.
            Assert.Equal(ServerException, (int)_program.Post("api/lockaccount", new { AccountID = "" }, _admin)["resultType"]);
            Assert.Equal(ServerException, (int)_program.Post("api/unlockaccount", new { AccountID = "" }, _admin)["resultType"]);
        }

        [Fact]
        public void PermissionLevels()
        {
            var levels = _program.Post("api/permissionslist", new { }, _admin);
            // The levels come in the order 1 to 4, and 医生 is one of their names.
            Assert.Equal(new[] { 1, 2, 3, 4 }, levels.Select(p => (int)p["level"]));
            Assert.Contains(levels, p => (string)p["permissionName"] == "医生");
        }
    }
}
