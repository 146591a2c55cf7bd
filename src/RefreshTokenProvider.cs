/*
 * Issues and accepts refresh tokens that contain the serialized authentication ticket itself.
 * Create adds one only for grants other than refresh_token, valid for 14 days. Receive rejects
 * unreadable or expired tokens and otherwise extends the ticket by another 14 days.
 */
using log4net;
using Microsoft.Owin.Security.Infrastructure;
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace Evtaren.Api
{
    class RefreshTokenProvider : IAuthenticationTokenProvider
    {
        /// <summary>
        /// Computed on each access, so every use gives 14 days from the current UTC time.
        /// </summary>
        private static DateTimeOffset TokenExpire => DateTimeOffset.UtcNow.AddDays(14);

        public void Create(AuthenticationTokenCreateContext context)
        {
            // Reads grant_type from the form collection that OWIN caches under this key; a missing
            // form or field yields null, and then no refresh token is issued.
            var grantType = context.OwinContext.Get<Microsoft.Owin.FormCollection>("Microsoft.Owin.Form#collection")?.Get("grant_type");
            if (string.IsNullOrEmpty(grantType) || grantType.Equals("refresh_token"))
                return;

            context.Ticket.Properties.IssuedUtc = DateTime.UtcNow;
            context.Ticket.Properties.ExpiresUtc = TokenExpire;
            context.SetToken(context.SerializeTicket());
        }

        public async Task CreateAsync(AuthenticationTokenCreateContext context)
        {
            Create(context);
        }

        public void Receive(AuthenticationTokenReceiveContext context)
        {
            context.DeserializeTicket(context.Token);
            if (context.Ticket == null)
            {
                context.Response.StatusCode = 400;
                context.Response.ContentType = "application/json";
                context.Response.ReasonPhrase = "invalid token";
            }
            else if (context.Ticket.Properties.ExpiresUtc <= DateTimeOffset.UtcNow)
            {
                context.Response.StatusCode = 401;
                context.Response.ContentType = "application/json";
                context.Response.ReasonPhrase = "unauthorized";
            }
            else
            {
                // Sliding expiry: each accepted refresh token pushes the ticket's expiry to 14
                // days from now.
                context.Ticket.Properties.ExpiresUtc = TokenExpire;
                context.SetTicket(context.Ticket);
            }
        }

        public async Task ReceiveAsync(AuthenticationTokenReceiveContext context)
        {
            Receive(context);
        }
    }
}
