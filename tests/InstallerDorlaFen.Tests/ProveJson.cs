using System;
using System.Collections.Generic;
using Xunit;

namespace InstallerDorlaFen.Tests
{
    public class ProveJson
    {
        [Fact]
        public void Andataeritorno()
        {
            var d = Json.Nuovooggettofnz();
            d["n"] = 3L;
            Assert.Equal("{\"n\":3}", Json.Scrivifnz(d, false));
        }
    }
}
