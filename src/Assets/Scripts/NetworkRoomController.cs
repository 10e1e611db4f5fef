/*
 * Extends NetworkManager to run the start menu for host, client and server-only sessions. Each
 * start path first saves PlayerPrefs and reads the port from the port field. The client path also
 * reads the address and starts a 5-second connection check. Keys H, C and S copy the menu buttons
 * while no text field has focus, and the stop methods undo the start paths by restoring the menu
 * and hiding the stop button. The playing flag blocks a second start, and the connect and
 * disconnect callbacks show or hide the main screen.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Networking;
using TMPro;
using System;

public class NetworkRoomController : NetworkManager
{
    public NetworkManager networkManager;
    public TMP_InputField usernameInput;
    public TMP_InputField portInput;
    public TMP_InputField ipInput;
    public string username;
    NetworkClient thisClient;
    public bool thisServer;
    public Canvas mainScreen;

    public bool typing;
    public GameObject serverStopButton;

    bool serverOnly;
    bool host;
    bool client;
    bool playing;

    // Start is called before the first frame update
    void Start()
    {
        networkManager = gameObject.GetComponent<NetworkManager>();
        // Falls back to "Player" when no name has been saved.
        username = PlayerPrefs.GetString("username", "Player");
        usernameInput.text = username;
    }

    // Update is called once per frame
    void Update()
    {
        // typing is set by StartTyping and StopTyping, so keys typed into the input fields do not
        // also start a session.
        if(!typing && !playing)
        {
            if (Input.GetKeyDown(KeyCode.H))
            {
                HostPressed();
            }
            else if (Input.GetKeyDown(KeyCode.C))
            {
                ClientPressed();
            }
            else if (Input.GetKeyDown(KeyCode.S))
            {
                ServerOnlyPressed();
            }
        }

        // X is only handled while playing is false.
        if(Input.GetKeyDown(KeyCode.X) && !playing)
        {
            if (serverOnly)
            {
                StopServerOnly();
            }
            else if (host || client)
            {
                StopGamePlay();
            }
        }
    }

    public void UsernameChanged()
    {
        username = usernameInput.text;
        PlayerPrefs.SetString("username", username);
    }

    public void HostPressed()
    {
        PlayerPrefs.Save();
        playing = true;
        // Int32.Parse throws on empty or non-numeric port text, and the host then does not start.
        networkPort = Int32.Parse(portInput.text);
        username = usernameInput.text;
        Debug.Log("starting host");
        StartHost();
        serverStopButton.gameObject.SetActive(true);
    }

    public void ClientPressed()
    {
        PlayerPrefs.Save();
        playing = true;
        networkPort = Int32.Parse(portInput.text);
        networkAddress = ipInput.text;
        // The client is kept so that ConnectionTimeout can check it and disconnect it.
        thisClient = StartClient();
        serverStopButton.gameObject.SetActive(true);
        StartCoroutine(ConnectionTimeout());
    }

    public void ServerOnlyPressed()
    {
        PlayerPrefs.Save();
        networkPort = Int32.Parse(portInput.text);
        // This path does not set playing, so the H, C and S shortcuts stay active while a
        // dedicated server runs.
        serverStopButton.SetActive(true);
        serverOnly = true;
        StartServer();
    }

    public void StopGamePlay()
    {
        Debug.Log("Stopping game play");
        // thisServer picks between shutting down a server and disconnecting a client.
        if (thisServer)
        {
            Debug.Log("Stopping server");
            StopHost();
            StopServer();
            thisServer = false;
        }
        else
        {
            Debug.Log("Disconnecting client");
            StopClient();
        }
        mainScreen.gameObject.SetActive(true);
        serverStopButton.gameObject.SetActive(false);
        host = false;
        client = false;
        playing = false;
    }
    public void StopServerOnly()
    {
        StopServer();
        serverStopButton.SetActive(false);
        serverOnly = false;
        playing = false;
    }

    IEnumerator ConnectionTimeout()
    {

        yield return new WaitForSeconds(5);
        // After 5 seconds an unconnected client is dropped and the menu comes back; playing is
        // cleared so the user can try again.
        if (!thisClient.isConnected)
        {
            Debug.Log("Connection timeout");
            thisClient.Disconnect();
            mainScreen.gameObject.SetActive(true);
            serverStopButton.gameObject.SetActive(false);
            playing = false;
        }
    }

    public void StartTyping()
    {
        typing = true;
    }

    public void StopTyping()
    {
        PlayerPrefs.Save();
        typing = false;
    }

    /// <summary>
    /// Overridden without calling the base handler; it only brings the menu back and hides the stop
    /// button.
    /// </summary>
    public override void OnClientDisconnect(NetworkConnection connection)
    {
        mainScreen.gameObject.SetActive(true);
        serverStopButton.SetActive(false);

    }

    public override void OnClientConnect(NetworkConnection conn)
    {
        // The base handler runs first, and then the menu is hidden once the connection succeeds.
        base.OnClientConnect(conn);
        mainScreen.gameObject.SetActive(false);
    }

    public void OnClosedClicked()
    {
        Debug.Log("closing");
        Application.Quit();
    }
}
