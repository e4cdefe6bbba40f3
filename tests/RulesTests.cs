using PMHLauncher;
using Xunit;

public class RulesTests
{
    [Theory]
    [InlineData("1.10", "1.9", 1)]
    [InlineData("1.0", "1.0.0", 0)]
    [InlineData("2.0.1", "2.1", -1)]
    public void VersionsCompareNumerically(string a, string b, int sign) =>
        Assert.Equal(sign, Math.Sign(Program.CompareVersions(a, b)));

    [Fact]
    public void CdcEditInTheMiddleChangesOnlyNearbyChunks()
    {
        var path = Path.GetTempFileName();
        try
        {
            var data = new byte[12 << 20];
            new Random(7).NextBytes(data);
            List<string> Scan(byte[] data)
            {
                File.WriteAllBytes(path, data);
                var l = new List<string>();
                Cdc.Scan(path, (h, o, n) => l.Add(h + ":" + n), CancellationToken.None);
                return l;
            }
            var before = Scan(data);
            var after = Scan(data.Take(6 << 20).Concat(new byte[100]).Concat(data.Skip(6 << 20)).ToArray());
            Assert.True(before.Count > 4);
            Assert.InRange(after.Except(before).Count(), 1, 2);
            Assert.InRange(before.Except(after).Count(), 1, 2);
        }
        finally { File.Delete(path); }
    }
}
