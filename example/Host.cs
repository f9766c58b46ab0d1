using UnityEngine;
using System;
using System.Reflection;
using System.Threading;

/// <summary>
/// Plays the engine's part: builds the scene, calls Start, then Update about once a frame until
/// Ctrl+C, then OnDestroy. The port is TcpServer's own: the first command-line argument, else 11001.
/// </summary>
public static class Host {
    public static TcpServer BuildScene() {
        GameObject mainCamera = new GameObject("Main Camera");
        mainCamera.AddComponent<Camera>();
        TcpServer server = mainCamera.AddComponent<TcpServer>();
        server.objectsToMove = new GameObject[] { new GameObject("Cube") };
        return server;
    }

    // The engine calls these messages by name, private or not.
    public static void Call(MonoBehaviour behaviour, string message) {
        behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(behaviour, null);
    }

    static void Main() {
        TcpServer server = BuildScene();
        bool stopping = false;
        Console.CancelKeyPress += (sender, e) => {
            e.Cancel = true;
            stopping = true;
        };
        Call(server, "Start");
        while (!stopping) {
            Call(server, "Update");
            Thread.Sleep(16);
        }
        Call(server, "OnDestroy");
    }
}
