/*
 * Stores an account's app credentials together with its last access token and the time that token
 * expires.
 */
using System;
using Sysato.Domain;

namespace Sysato.Module.WeixinMP.Domain
{
    public class WxmpAccount : Entity
    {
        public string Name { get; set; }
        public string AppId { get; set; }
        public string Secret { get; set; }
        public string AccessToken { get; set; }
        public DateTime AccessTokenExpireAt { get; set; }
    }
}
