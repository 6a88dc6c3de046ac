using System;
using System.Globalization;
using BepInEx;
using DvergrAstrolabe;
using UnityEngine;

/// <summary>What BepInEx and the game would do for the plug-in, no more: start it, load a world and play frames.</summary>
public sealed class Host
{
    public const double FrameSeconds = 0.02;

    private readonly GameObject _plugin = new GameObject();
    private GameObject? _world;
    private Terminal? _terminal;
    private long _frames;

    public Host(string configFolder)
    {
        Paths.ConfigPath = configFolder;
        _plugin.AddComponent<AstrolabePlugin>();
    }

    /// <summary>A world with one player, its network clock a listen server's or a client's, the environment and the console.</summary>
    public ZNet LoadWorld(bool server = true)
    {
        _world = new GameObject();
        ZNet net = _world.AddComponent<ZNet>();
        net.m_isServer = server;
        net.m_players = 1;
        _world.AddComponent<EnvMan>();
        _terminal = _world.AddComponent<Terminal>();
        return net;
    }

    /// <summary>One frame: Unity's clocks move on, then the world and the plug-in update.</summary>
    public void Frame()
    {
        _frames++;
        Time.deltaTime = (float)FrameSeconds;
        Time.realtimeSinceStartup = (float)(_frames * FrameSeconds);
        _world?.SendMessage("Update");
        _plugin.SendMessage("Update");
    }

    public void Play(double minutes)
    {
        for (long i = (long)Math.Round(minutes * 60 / FrameSeconds); i > 0; i--) Frame();
    }

    /// <summary>A number plays that many real minutes; sleep puts the players to bed until the skip ends; any other word is typed into the console.</summary>
    public void Step(string step)
    {
        if (double.TryParse(step, NumberStyles.Float, CultureInfo.InvariantCulture, out double minutes))
        {
            Play(minutes);
        }
        else if (step == "sleep")
        {
            EnvMan.instance.SkipToMorning();
            do Frame(); while (EnvMan.instance.IsTimeSkipping());
        }
        else
        {
            _terminal?.TryRunCommand(step);
        }
    }
}
