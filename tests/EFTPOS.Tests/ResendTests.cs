/*
 * Resends are tested against the fixture's stub, which answers them only from results it stored
 * when it approved earlier sales over any link.
 */
using System;
using System.Linq;
using Xunit;

namespace com.bratanix.Tests
{
    public class ResendTests : IClassFixture<TerminalFixture>
    {
        readonly TerminalFixture fixture;
        public ResendTests(TerminalFixture fixture) => this.fixture = fixture;

        [Fact]
        public void ResendOneAcknowledgesTheSale()
        {
            var eftpos = fixture.Open();
            var sale = (AmountMessage)eftpos.PrepareAmountEUR(3.2f, null, receipt: "R7");
            // The sale must be sent first so that the stub has a stored result to match.
            Assert.Equal(0, eftpos.SendAmountEUR(sale));

            Assert.Equal(0, eftpos.ResendOne(sale, out var dialog));
            // Request, the resent result, and the register's acknowledgement of it.
            Assert.Equal(3, dialog.Count);
            Assert.StartsWith($"ECR0110R/S{sale.Session.Number:D6}/", dialog[2].ToString());
        }

        [Fact]
        public void ResendOneOfUnknownSaleReturnsTerminalCode()
        {
            var eftpos = fixture.Open();
            var never = (AmountMessage)eftpos.PrepareAmountEUR(4f, null);
            // An unsent sale matches nothing, so the stub answers E/001 and the terminal's code 1
            // is returned.
            Assert.Equal(1, eftpos.ResendOne(never));
            Assert.Throws<ArgumentNullException>(() => eftpos.ResendOne(null));
        }

        [Fact]
        public void ResendAllSendsEveryTransactionSinceDate()
        {
            var eftpos = fixture.Open();
            // The stub keeps results whose date is not ordinally before this one, so a minute back
            // covers both sales below.
            var since = DateTime.Now.AddMinutes(-1).ToString(Const.DateTimeFormat);
            var now = DateTime.Now.ToString(Const.DateTimeFormat);
            Assert.Equal(0, eftpos.SendAmountEUR(1f, now, session: 101));
            Assert.Equal(0, eftpos.SendAmountEUR(2f, now, session: 102));

            Assert.Equal(0, eftpos.ResendAll(since, out var dialog));
            var texts = Enumerable.Range(0, dialog.Count).Select(i => dialog[i].ToString()).ToList();
            foreach (var session in new[] { "101", "102", "000" })
            {
                // Other tests' sales may also be replayed, so each session is found by search, and
                // 000 finds the closing result the stub sends last.
                var i = texts.FindIndex(t => t.StartsWith("POS0110R/S000" + session));
                // Each replayed result must be followed directly by the register's
                // acknowledgement.
                Assert.StartsWith("ECR0110R/S000" + session, texts[i + 1]);
            }
        }
    }
}
