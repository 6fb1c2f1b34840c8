/*
 * Tests DeepLink's strict parsing, how it picks a link from the arguments, and how it hands a link
 * to a listening app over its named pipe.
 */
using System.IO.Pipes;
using System.Threading.Tasks;
using ObbeNix.Core;
using Xunit;

namespace TorroVo.Tests;

public sealed class DeepLinkTests
{
    /// <summary>
    /// Accepted links are trimmed, lowercased and lose a trailing slash. Traversal, a zero id, an
    /// inner space and the long padded form all give an empty canonical string.
    /// </summary>
    [Theory]
    [InlineData("meldatix://gartenex", "meldatix://gartenex")]
    [InlineData(" MELDATIX://Oyun/42/ ", "meldatix://oyun/42")]
    [InlineData("meldatix://oyun/1/../../pay", "")]
    [InlineData("meldatix://oyun/0", "")]
    [InlineData("meldatix://oyun/4 2", "")]
    [InlineData("meldatix://oyun/7" + "                                                ", "")]
    public void Parse_accepts_only_the_strict_forms(string raw, string canonical)
        => Assert.Equal(canonical, DeepLink.Parse(raw).ToCanonical());

    /// <summary>
    /// The first argument and the non-numeric id are skipped, and the first valid link wins over
    /// later ones.
    /// </summary>
    [Fact]
    public void FromArgs_takes_the_first_valid_link()
        => Assert.Equal("meldatix://oyun/5", DeepLink.FromArgs(new[] { "TorroVo.exe", "meldatix://oyun/x", "meldatix://oyun/5", "meldatix://gartenex" }).ToCanonical());

    [Fact]
    public async Task SendToRunning_hands_the_link_to_the_listening_app()
    {
        // With no pipe server listening, the send gives up within the timeout and returns false.
        Assert.False(DeepLink.SendToRunning("meldatix://oyun/42", timeoutMs: 300));

        using var app = new NamedPipeServerStream(DeepLink.PipeName, PipeDirection.In);
        // The server waits on another thread because SendToRunning blocks until the message is
        // passed.
        var received = Task.Run(() => { app.WaitForConnection(); return DeepLink.ReadMessage(app); });
        Assert.True(DeepLink.SendToRunning("meldatix://oyun/42", timeoutMs: 3000));
        Assert.Equal("meldatix://oyun/42", await received);
    }
}
