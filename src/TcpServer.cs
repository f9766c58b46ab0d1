using UnityEngine;
using System;
using System.Threading;
using System.Net.Sockets;
using System.Net;
using System.Text;

[RequireComponent (typeof(Camera))]
public class TcpServer : MonoBehaviour {
    [SerializeField]
    private int PORT;
    public int width = 64;
    public int height = 48;
    public int buffer_size = 6192;
    public int resWidth = 64;
    public int resHeight = 48;
    public GameObject[] objectsToMove;
    private byte seperator_byte = (byte)'%';
    private float[] objectx_y;
    private int numToMove;
    private TcpListener tcpListener;
    private Thread tcpListenerThread;
    private TcpClient connectedTcpClient;
    private Rect rect;
    private RenderTexture renderTexture;
    private Texture2D screenShot;
    private byte[][] images;
    private int numImages;
    private bool sendMessage;
    // Guards the request fields and sendMessage between the listener thread and the main thread.
    private object requestLock = new object();
    private float[] xytheta;


    public static string ScreenShotName(int width, int height, int num) {
        return string.Format("{0}/screenshots/screen_{1}x{2}_{3}_{4}.png",
                             Application.dataPath,
                             width, height,
                             System.DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss"),
                             num);
    }

    void Start () {
        try {
            // The port is the first command-line argument. If it is missing or not a number, 11001
            // is used.
            PORT = Int32.Parse(System.Environment.GetCommandLineArgs()[1]);
        }
        catch (Exception) {
            PORT = 11001;
        }
        Screen.SetResolution(width, height, false);
        tcpListenerThread = new Thread (new ThreadStart(ListenForIncommingRequests));
        // As a background thread, the listener does not keep the process alive at exit.
        tcpListenerThread.IsBackground = true;
        tcpListenerThread.Start();
        objectx_y = new float[objectsToMove.Length*2];
    }

    private void OnDestroy() {
        tcpListenerThread.Abort();
        // Stopping the listener frees the port for the next start.
        tcpListener.Stop();
    }

    /// <summary>
    /// Unity objects are only touched on the main thread. The listener thread only sets this flag,
    /// and the rendering and reply happen here.
    /// </summary>
    void Update() {
        lock (requestLock) {
            if (sendMessage) {
                // The flag is cleared first, so a reply that fails is not tried again every frame.
                // The listener thread, woken here, sets the next request once the reply is sent.
                sendMessage = false;
                Monitor.Pulse(requestLock);
                SendMessage();
            }
        }
    }

    private void ListenForIncommingRequests () {
        try {
            tcpListener = new TcpListener(IPAddress.Parse("127.0.0.1"),PORT);
            tcpListener.Start();
            Debug.Log(String.Format("Server is listening on PORT: {0}", PORT));

            Byte[] bytes = new Byte[buffer_size];
            // A fixed culture makes '.' the decimal separator for float parsing, whatever the
            // machine's settings.
            Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.CreateSpecificCulture("en-US");
            var numberFlags = System.Globalization.NumberStyles.Float
                | System.Globalization.NumberStyles.Number;
            while (true) {
                try {
                    using (connectedTcpClient = tcpListener.AcceptTcpClient()) {
                     
                        using (NetworkStream stream = connectedTcpClient.GetStream()){

                            int sep_pos = -1;
                            int length;
                            int filled = 0;
                            while((length = stream.Read(bytes, filled, bytes.Length - filled)) != 0) {
                                // The bytes of a request are kept in the buffer, read by read, until the
                                // '%' and all its pose bytes are in. Bytes with no '%' in a full buffer
                                // are dropped, and so is a rejected request.
                                filled += length;
                                sep_pos = Array.IndexOf(bytes, seperator_byte, 0, filled);
                                if (sep_pos < 0) {
                                    if (filled == bytes.Length) {
                                        filled = 0;
                                    }
                                    continue;
                                }
                                length = filled;
                                filled = 0;
                                string[] first_positions = Encoding.ASCII.GetString(bytes, 0, sep_pos).Split(',');
                                int requestedImages, requestedWidth, requestedHeight;
                                if (first_positions.Length < 3
                                    || !Int32.TryParse(first_positions[0], out requestedImages)
                                    || !Int32.TryParse(first_positions[1], out requestedWidth)
                                    || !Int32.TryParse(first_positions[2], out requestedHeight)
                                    || requestedImages < 0 || requestedWidth <= 0 || requestedHeight <= 0) {
                                    continue;
                                }
                                int poseBytes = length - sep_pos - 1;
                                // Limits the pose block to the room left in the buffer after the header,
                                // for example (6192 - 7) / 12 = 515 images after `1,4,3,%`. This also
                                // keeps numImages * 3 * 4 from overflowing.
                                if (requestedImages > (bytes.Length - sep_pos - 1) / (3 * sizeof(float))
                                    || poseBytes > requestedImages * 3 * sizeof(float)) {
                                    continue;
                                }
                                if (poseBytes < requestedImages * 3 * sizeof(float)) {
                                    filled = length;
                                    continue;
                                }
                                // The object count comes from the header field count. Five fields
                                // give (5 - 3) / 2 = 1 object, and so do six with a comma before '%'.
                                int requestedToMove = (first_positions.Length - 3)/2;
                                if (requestedToMove > objectsToMove.Length) {
                                    continue;
                                }
                                bool positionsValid = true;
                                float[] positions = new float[objectx_y.Length];
                                for (int i = 0; i < requestedToMove*2; i = i + 2) {
                                    if (!float.TryParse(first_positions[i+3], numberFlags, System.Globalization.CultureInfo.CurrentCulture, out positions[i])
                                        || !float.TryParse(first_positions[i+4], numberFlags, System.Globalization.CultureInfo.CurrentCulture, out positions[i+1])) {
                                        positionsValid = false;
                                        break;
                                    }
                                }
                                if (!positionsValid) {
                                    continue;
                                }
                                // Shared fields are set only after the whole request has been checked,
                                // so a rejected request leaves the previous one in place. They are set
                                // under the lock once the previous request has been sent, so none is
                                // lost or changed while it is rendered.
                                lock (requestLock) {
                                    while (sendMessage) {
                                        Monitor.Wait(requestLock);
                                    }
                                    objectx_y = positions;
                                    numImages = requestedImages;
                                    resWidth = requestedWidth;
                                    resHeight = requestedHeight;
                                    numToMove = requestedToMove;
                                    xytheta = new float[numImages * 3];
                                    Buffer.BlockCopy(bytes, sep_pos+1, xytheta, 0, poseBytes);
                                    Debug.Log(String.Format("Sending {0} images of size {1}x{2}", numImages, resWidth, resHeight));
                                    sendMessage = true;
                                }
                            }
                        }
                    }
                }
                catch (System.IO.IOException ioException) {
                    // A client that resets its connection ends only its own session.
                    Debug.Log("IOException " + ioException.ToString());
                }
            }
        }
        catch (SocketException socketException) {
            Debug.Log("SocketException " + socketException.ToString());
        }
    }

    private void SendMessage() {
        // No client has connected yet.
        if (connectedTcpClient == null) {
            return;
        }
        
        try {
            // Get a stream object for writing.
            NetworkStream stream = connectedTcpClient.GetStream();
            if (stream.CanWrite) {
                renderImages();
                for (int i = 0; i < numImages; i++) {
                    byte[] image = images[i];
                    stream.Write(image, 0, image.Length);
                }
            }
        }
        catch (SocketException socketException) {
            Debug.Log("Socket exception: " + socketException);
        }
        catch (System.IO.IOException ioException) {
            Debug.Log("IO exception: " + ioException);
        }
        catch (ObjectDisposedException objectDisposedException) {
            // The client left before its reply.
            Debug.Log("Object disposed exception: " + objectDisposedException);
        }
    }

    private void renderImages() {
        Camera cam = GetComponent<Camera>();
        images = new byte[numImages][];
        for(int i = 0; i < numToMove; i++) {
            // Only x and z are set from the request. Each object keeps its current height.
            objectsToMove[i].transform.position = new Vector3(objectx_y[i*2], objectsToMove[i].transform.position.y, objectx_y[i*2+1]);
        }
        // The render texture and readback texture are made anew when the requested size differs
        // from theirs.
        if(renderTexture == null || renderTexture.width != resWidth || renderTexture.height != resHeight) {
            rect = new Rect(0, 0, resWidth, resHeight);
            renderTexture = new RenderTexture(resWidth, resHeight, 24);
            screenShot =  new Texture2D(resWidth, resHeight, TextureFormat.RGB24, false);
        }
        for (int i = 0; i < numImages; i++) {
            // Poses are laid out as all x values, then all z values, then all yaw angles. With
            // numImages = 2, x is [0..1], z is [2..3] and yaw is [4..5].
            transform.position = new Vector3(xytheta[i], transform.position.y, xytheta[numImages+i]);
            // Only the yaw is replaced. Pitch and roll keep their current values.
            transform.rotation = Quaternion.Euler(transform.rotation.eulerAngles.x, xytheta[2*numImages+i], transform.rotation.eulerAngles.z);
            cam.targetTexture = renderTexture;
            cam.Render();
            // ReadPixels copies from RenderTexture.active, so the render target must be made
            // active before the read.
            RenderTexture.active = renderTexture;
            screenShot.ReadPixels(rect, 0, 0);
            cam.targetTexture = null;
            RenderTexture.active = null;
            // With RGB24, each image is width * height * 3 bytes, for example 64 * 48 * 3 = 9216.
            // Images are written back to back with no separator.
            images[i] = screenShot.GetRawTextureData();
        }
    }
}
