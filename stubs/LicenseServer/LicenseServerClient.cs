// Stand-in for the maker's licence server, which can't be reached from this build: it refuses every code.
using System;
using System.Threading.Tasks;

namespace WelveMex.ClickerAce.LicenseServer
{
    public class LicenseCheckResult
    {
        public LicenseCheckResult(bool isValid, DateTime? expires, string reason)
        {
            IsValid = isValid;
            Expires = expires;
            Reason = reason;
        }

        public bool IsValid { get; }
        public DateTime? Expires { get; }
        public string Reason { get; }
    }

    public class LicenseServerClient
    {
        public Task<LicenseCheckResult> CheckAsync(string code)
        {
            return Task.FromResult(new LicenseCheckResult(false, null, "ライセンスサーバーに接続できないため、ライセンスコードを確認できません。"));
        }
    }
}
