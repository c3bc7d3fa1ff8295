/*
 * Runs a RoomServer in process and joins FsRdpBridgeLeg instances to it over loopback. The tests
 * check that audio is relayed between legs, that a wrong PIN is rejected, and that a leg ends when
 * the server stops.
 */
using FsRdpClient.Core.Connection;
using FsRdpRoomServer;

namespace SoldeRio.Tests;

public class FsRdpBridgeLegTests
{
    private static readonly TimeSpan Deadline = TimeSpan.FromSeconds(10);

    /// <summary>
    /// One room has no PIN and room 4711 requires 1234; the tests read the ports back later from
    /// MainPort and MediaPort.
    /// </summary>
    private static RoomServer StartServer() =>
        new([new RoomSpec("123456789", null, 4), new RoomSpec("4711", "1234", 4)], 0, 0);

    private static async Task<FsRdpBridgeLeg> JoinAsync(RoomServer server, string name, string room, string? pin)
    {
        var leg = new FsRdpBridgeLeg(name);
        using var timeout = new CancellationTokenSource(Deadline);
        await leg.ConnectAsync(new FsRdpBridgeTarget("127.0.0.1", server.MainPort, server.MediaPort, room, pin, "Test"), timeout.Token);
        return leg;
    }

    [Fact]
    public async Task FrameFromOneLegReachesTheOtherInTheRoom()
    {
        await using var server = StartServer();
        await using var anna = await JoinAsync(server, "Anna", "123456789", null);
        await using var bernd = await JoinAsync(server, "Bernd", "123456789", null);
        // A ramp from -8000 to 7900 in steps of 100, which tells Anna's frame apart from Bernd's
        // silence.
        var spoken = Enumerable.Range(0, 160).Select(i => (short)(i * 100 - 8000)).ToArray();

        var heard = false;
        // Both frames are sent again every 20 ms until Bernd's room frame equals the ramp or the
        // 10-second deadline passes.
        for (var started = DateTime.UtcNow; !heard && DateTime.UtcNow - started < Deadline; await Task.Delay(20))
        {
            anna.SubmitPhoneFrame(spoken);
            bernd.SubmitPhoneFrame(new short[160]);
            heard = bernd.TakeRoomFrame().SequenceEqual(spoken);
        }

        Assert.True(heard);
    }

    [Fact]
    public async Task WrongPinIsRejectedWithRoomPinInvalid()
    {
        await using var server = StartServer();
        var rejection = await Assert.ThrowsAsync<FsRdpHandshakeRejectedException>(
            () => JoinAsync(server, "Anna", "4711", "9999"));
        Assert.Equal("ROOM_PIN_INVALID", rejection.Action);
    }

    [Fact]
    public async Task StoppingTheServerEndsTheLeg()
    {
        var server = StartServer();
        await using var leg = await JoinAsync(server, "Anna", "4711", "1234");
        // Continuations run asynchronously, so the test does not resume on the thread that raises
        // Ended.
        var ended = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        leg.Ended += (_, reason) => ended.TrySetResult(reason);

        await server.DisposeAsync();

        Assert.NotEmpty(await ended.Task.WaitAsync(Deadline));
    }
}
