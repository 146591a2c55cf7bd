/*
 * Drives the token endpoint through the fixture's sign-in helpers and checks the codes it answers
 * for right, wrong, locked, unknown and inactive accounts, then refresh tokens, bearer checks, the
 * remembered sign-in and the own-account endpoint. All classes of the "program" collection share
 * one running program and database, so each test makes accounts under its own names and relies on
 * no state left by another. Admin is signed into by many tests and stays usable because its
 * failures are not counted.
 */
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Evtaren.Tests
{
    /// <summary>The token endpoint, bearer tokens, refresh, the remembered sign-in and the own account.</summary>
    [Collection("program")]
    public class SignInTests
    {
        private readonly ProgramFixture _program;

        public SignInTests(ProgramFixture program)
        {
            _program = program;
        }

        /// <summary>
        /// Folds both outcomes into one string: on 200 the code is in message, on a refusal it is
        /// in error_description, so callers compare codes without caring which status came back.
        /// </summary>
        private string Message(string account, string password)
        {
            var (status, body) = _program.SignIn(account, password);
            return status == HttpStatusCode.OK ? (string)body["message"] : (string)body["error_description"];
        }

        [Fact]
        public void AdminSignsInWithProfileToComplete()
        {
            var (status, body) = _program.SignIn("admin", "admin");
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal("bearer", (string)body["token_type"]);
            Assert.Equal("5", (string)body["message"]);
            Assert.NotEmpty((string)body["refresh_token"]);
            // identity arrives as a JSON string inside the token response, so it is parsed a
            // second time.
            var identity = JObject.Parse((string)body["identity"]);
            Assert.Equal("admin", (string)identity["accountId"]);
            Assert.Equal("1", (string)identity["role"]);
            Assert.Equal("00000000-0000-0000-0000-000000000001", (string)identity["guid"]);
        }

        [Fact]
        public void SixthWrongPasswordLocksAccountsAboveStaffLevel()
        {
            _program.CreateUser("lockuser1");
            // left runs from 5 down to 1: each wrong password answers "3+" and the tries still
            // left, so the first failure gives 3+5 and the fifth gives 3+1.
            for (int left = 5; left >= 1; left--)
            {
                var (status, body) = _program.SignIn("lockuser1", "wrong");
                Assert.Equal(HttpStatusCode.BadRequest, status);
                Assert.Equal("invalid_grant", (string)body["error"]);
                Assert.Equal("3+" + left, (string)body["error_description"]);
            }
            // the failure that leaves no tries locks the account
            Assert.Equal("6", Message("lockuser1", "wrong"));
            // Once locked, even the right password (the account id, as CreateUser sets it) gets
            // the same 6.
            Assert.Equal("6", Message("lockuser1", "lockuser1"));

            // the staff level (admin, level 1) is never counted against
            Assert.Equal("3+5", Message("admin", "wrong"));
            // Asked twice, admin answers 3+5 both times, which shows its count never goes down.
            Assert.Equal("3+5", Message("admin", "wrong"));
        }

        [Fact]
        public void RightPasswordClearsErrorCount()
        {
            _program.CreateUser("clearuser1");
            Assert.Equal("3+5", Message("clearuser1", "wrong"));
            Assert.Equal("3+4", Message("clearuser1", "wrong"));
            // A right password answers 5 and resets the count, so the next failure starts again at
            // 3+5 instead of 3+3.
            Assert.Equal("5", Message("clearuser1", "clearuser1"));
            Assert.Equal("3+5", Message("clearuser1", "wrong"));
        }

        [Fact]
        public void UnknownInactiveAccountsAndWrongClientsAreRefused()
        {
            // An account that does not exist answers 2.
            Assert.Equal("2", Message("nobody99", "x"));

            _program.CreateUser("inactive1");
            // api/deleteuser with IsActive false deactivates the account, and its right password
            // then answers 7.
            _program.Post("api/deleteuser", new { AccountID = "inactive1", IsActive = false }, _program.TokenOf("admin", "admin"));
            Assert.Equal("7", Message("inactive1", "inactive1"));

            // Token is used directly because SignIn always sends client_id; another client id is
            // refused even with right credentials.
            var (status, body) = _program.Token(("grant_type", "password"), ("username", "admin"), ("password", "admin"), ("client_id", "other"));
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal("invalid_client", (string)body["error"]);
        }

        [Fact]
        public void RefreshTokenGivesNewAccessToken()
        {
            var (_, signIn) = _program.SignIn("admin", "admin");
            string refresh = (string)signIn["refresh_token"];
            var (status, body) = _program.Token(("grant_type", "refresh_token"), ("refresh_token", refresh), ("client_id", "client_id"));
            Assert.Equal(HttpStatusCode.OK, status);
            // The refreshed access token is accepted by a bearer-protected endpoint.
            Assert.Equal("admin", (string)_program.Get("api/account/detail", (string)body["access_token"])["accountID"]);

            (status, body) = _program.Token(("grant_type", "refresh_token"), ("refresh_token", refresh.Substring(0, refresh.Length - 2) + "AA"), ("client_id", "client_id"));
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal("invalid_grant", (string)body["error"]);
        }

        [Fact]
        public void AuthorizeNeedsValidBearerToken()
        {
            string token = _program.TokenOf("admin", "admin");
            Assert.Equal(HttpStatusCode.OK, _program.Send(HttpMethod.Get, "api/account/detail", null, token).StatusCode);
            // Send is used because Get would assert 200; without a token the endpoint answers 401.
            Assert.Equal(HttpStatusCode.Unauthorized, _program.Send(HttpMethod.Get, "api/account/detail").StatusCode);
        }

        [Fact]
        public void RememberedSignIn()
        {
            // The Remember_Password scope makes api/remember, asked without a token, answer the
            // account and its password. A later sign-in without that scope clears it, and the
            // empty body is read as JSON null.
            _program.SignIn("admin", "admin", "Remember_Password");
            var remembered = _program.Get("api/remember");
            Assert.Equal("admin", (string)remembered["accountid"]);
            Assert.Equal("admin", (string)remembered["password"]);

            _program.SignIn("admin", "admin");
            Assert.Equal(JTokenType.Null, _program.Get("api/remember").Type);
        }

        [Fact]
        public void OwnAccountDetailAndPasswordChange()
        {
            _program.CreateUser("ownuser1");
            string token = _program.TokenOf("ownuser1", "ownuser1");
            var detail = _program.Get("api/account/detail", token);
            Assert.Equal("ownuser1", (string)detail["accountID"]);
            Assert.Equal(3, (int)detail["jurisdictionLevel"]);
            // A doctor (level 3) can read another account's detail through the account query.
            Assert.Equal("admin", (string)_program.Get("api/account/detail?account=admin", token)["accountID"]);

            var result = _program.Post("api/account/detail", new { Guid = (string)detail["guid"], Username = "王医生", Birth = "1985-06-07", Password = "newpass1" }, token);
            Assert.Equal(ProgramFixture.Success, (int)result["resultType"]);
            detail = _program.Get("api/account/detail", token);
            Assert.Equal("王医生", (string)detail["username"]);
            Assert.Equal("1985-06-07", (string)detail["birth"]);
            // After the change the old password is refused with a 3+ count, and the new one
            // answers 1.
            Assert.StartsWith("3+", Message("ownuser1", "ownuser1"));
            Assert.Equal("1", Message("ownuser1", "newpass1"));
        }
    }
}
