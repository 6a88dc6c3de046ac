// Stand-in for the game (Valheim): the plain vanilla behaviour of the members the plug-in patches
// and calls, nothing more. The host sets the network role; the world clock is a double.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    // What the host set: this machine's role in the world and who is connected.
    public bool m_isServer;
    public bool m_isDedicated;
    public int m_players;

    /// <summary>How often SendNetTime pushed the clock to the players.</summary>
    public int m_netTimeSends;

    private double m_netTime;

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        UpdateNetTime(Time.deltaTime);
    }

    public bool IsServer() => m_isServer;

    public bool IsDedicated() => m_isDedicated;

    public int GetNrOfPlayers() => m_players;

    public double GetTimeSeconds() => m_netTime;

    public void SetNetTime(double time)
    {
        m_netTime = time;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateNetTime(float dt)
    {
        m_netTime += dt;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetWrappedDayTimeSeconds()
    {
        return (float)(m_netTime % 86400.0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SendNetTime()
    {
        m_netTimeSends++;
        Console.WriteLine($"[net] clock pushed to the players: {m_netTime:0.0} game-s");
    }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public long m_dayLengthSec = 1800;

    private bool m_skipTime;
    private double m_skipToTime;
    private double m_timeSkipSpeed;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
    }

    /// <summary>Raw day-fraction to the visual one: night 0-0.15 to 0-0.25, daylight to 0.25-0.75, evening to 0.75-1.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float RescaleDayFraction(float fraction)
    {
        if (fraction < 0.15f) return fraction / 0.15f * 0.25f;
        if (fraction <= 0.85f) return 0.25f + (fraction - 0.15f) / 0.7f * 0.5f;
        return 0.75f + (fraction - 0.85f) / 0.15f * 0.25f;
    }

    public float GetDayFraction()
    {
        return RescaleDayFraction((float)(ZNet.instance.GetTimeSeconds() % m_dayLengthSec / m_dayLengthSec));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public double GetMorningStartSec(int day)
    {
        return day * m_dayLengthSec + m_dayLengthSec * 0.15;
    }

    /// <summary>Everyone is asleep: the clock runs on to the next sunrise over 12 real seconds.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SkipToMorning()
    {
        double now = ZNet.instance.GetTimeSeconds();
        int day = (int)(now / m_dayLengthSec);
        double morning = GetMorningStartSec(day);
        if (morning <= now) morning = GetMorningStartSec(day + 1);
        m_skipTime = true;
        m_skipToTime = morning;
        m_timeSkipSpeed = (morning - now) / 12.0;
    }

    public bool IsTimeSkipping() => m_skipTime;

    private void Update()
    {
        ZNet net = ZNet.instance;
        if (!m_skipTime || net == null || !net.IsServer()) return;
        double time = net.GetTimeSeconds() + Time.deltaTime * m_timeSkipSpeed;
        if (time >= m_skipToTime)
        {
            time = m_skipToTime;
            m_skipTime = false;
        }
        net.SetNetTime(time);
    }
}

public class Terminal : MonoBehaviour
{
    private static readonly Dictionary<string, ConsoleEvent> Commands = new Dictionary<string, ConsoleEvent>();

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public Terminal Context;
    }

    /// <summary>Creating one registers the command with the console.</summary>
    public class ConsoleCommand
    {
        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            Commands[command] = action;
        }
    }

    public void AddString(string text)
    {
        Console.WriteLine(text);
    }

    /// <summary>A line typed into the console: runs the command its first word names.</summary>
    public void TryRunCommand(string text)
    {
        string name = text.Trim().Split(' ')[0];
        if (Commands.TryGetValue(name, out ConsoleEvent action)) action(new ConsoleEventArgs { Context = this });
        else AddString("unknown command: " + name);
    }
}
