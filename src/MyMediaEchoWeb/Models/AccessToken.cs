/*
 * Carries a token response as plain get/set properties: access and refresh tokens, token type,
 * lifetime and scope, with snake_case names as they stand.
 */
using System;

namespace MyMediaEchoWeb.Models
{
    public class AccessToken
    {
        public String access_token
        {
            get;
            set;
        }

        public String token_type
        {
            get;
            set;
        }

        /// <summary>
        /// A long with no unit fixed in this class.
        /// </summary>
        public long expires_in
        {
            get;
            set;
        }

        public String refresh_token
        {
            get;
            set;
        }

        public String scope
        {
            get;
            set;
        }
    }
}
