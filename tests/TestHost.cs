using System;
using System.IO;
using UnityEngine;

// The plug-in's state is static, as in the game, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

// The example host on a temporary config folder, its output captured per batch of lines.
internal sealed class TestHost : IDisposable
{
    public const string Lever = "place doorswitch_wood 0 0 0";
    private readonly StringWriter output = new();
    public readonly Host Host;

    public TestHost(string cfg = null, bool start = true, Action beforeStart = null)
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        if (cfg != null) File.WriteAllText(Path.Combine(folder, "com.zenmefen.latchlink.cfg"), cfg);
        Host = new Host(output, folder);
        beforeStart?.Invoke();
        if (start) Host.Start();
    }

    public string Output => output.ToString();

    public string Run(params string[] lines)
    {
        output.GetStringBuilder().Clear();
        foreach (string line in lines) Host.Execute(line);
        return Output;
    }

    // A lever (1) and two closed doors (2, 3), each linked when asked.
    public static TestHost WithLever(params int[] linked)
    {
        var host = new TestHost();
        host.Run(Lever, "place wood_door 3 0 0", "place wood_door -3 0 0");
        foreach (int door in linked) host.Run("use 1 shift", $"use {door}");
        return host;
    }

    public ZDO Zdo(int number) => Host[number].GetComponent<ZNetView>().GetZDO();
    public static ZDO NewZdo() => ZDOMan.instance.CreateNewZDO(Vector3.zero, "wood_door".GetStableHashCode());
    public void Dispose() => Host.Dispose();
}
