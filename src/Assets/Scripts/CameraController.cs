/*
 * Places a camera that follows a networked plane and draws the player's view. Start records the
 * camera's starting offset from its parent plane and then detaches it, so that from then on Update
 * sets the world position itself each frame. Update builds an offset along the plane's own axes
 * from the orbit angles xRot and yRot, which change while the right mouse button is held. It keeps
 * the camera at least 5 units above the terrain under it. After a crash the camera holds its last
 * world-space offset from the plane instead. GetClosestCurrentTerrain finds that terrain by
 * matching a 1000-unit grid cell to terrain object names.
 */
using UnityEngine;

public class CameraController : MonoBehaviour
{
    public bool isCrashed;
    public Vector3 planeDistance;
    public GameObject plane;

    private Vector3 planePrevRot, planeDifference, defaultPos;

    public PlaneController planeController;


    float minHeight;

    // Start is called before the first frame update
    void Start()
    {
        // The local position is still relative to the plane here, so it becomes the default
        // offset; this must run before the parent is cleared on the next lines.
        planeDistance = transform.localPosition;
        planeDifference = planeDistance;
        defaultPos = planeDistance;
        transform.parent = null;
        planePrevRot = plane.transform.rotation.eulerAngles;
        distanceFloat = planeDistance.magnitude;
        defDistance = distanceFloat;
        defXRot = xRot;
        defYRot = yRot;
        // Only the local player's camera keeps its AudioListener, so one listener stays active per
        // client.
        if (!planeController.isLocalPlayer)
        {
            GetComponent<AudioListener>().enabled = false;
        }

        foreach(Terrain terrain in Terrain.activeTerrains)
        {
            terrain.detailObjectDistance = 500;
            terrain.detailObjectDensity = 0.03f;
            terrain.treeBillboardDistance = 4000;
            terrain.treeDistance = 5000;
        }
    }

    /// <summary>
    /// Orbit angles in degrees: xRot turns around the plane's up axis, and yRot is measured from
    /// that up axis; Start copies them as the defaults that the C key restores.
    /// </summary>
    float xRot = 177.2f;
    float yRot = 106.5f;
    float distanceFloat;
    float defDistance;

    float defXRot;
    float defYRot;


    // Update is called once per frame
    void Update()
    {
        try
        {
            // A null terrain from GetClosestCurrentTerrain makes SampleHeight throw, and the catch
            // then marks the plane as off the world and uses a flat floor of 5.
            minHeight = GetClosestCurrentTerrain(transform.position).SampleHeight(transform.position) + 5;
        }
        catch (System.NullReferenceException)
        {
            planeController.overWorld = false;
            minHeight = 5;
        }
        if(plane != null)
        {
            if(isCrashed)
            {
                // planeDifference is the world-space offset from the last normal frame, so the
                // crashed camera stops following the plane's rotation.
                Vector3 crashedCamPos = plane.transform.position - planeDifference;
                if (crashedCamPos.y < minHeight) crashedCamPos.y = minHeight;
                transform.position = crashedCamPos;
                transform.LookAt(plane.transform, Vector3.up);
                planeController.respawnButton.interactable = true;
                planeController.StopCoroutine(planeController.RespawnCooldown());
            }
            else
            {
                Vector3 planeRight = plane.transform.right;
                if (Input.GetMouseButton(1))
                {
                    // Mouse-look speed grows with sensitivity: at sensitivity 1 the horizontal
                    // divisor is 20 - 10 = 10.
                    xRot += Input.GetAxis("Horizontal") / (20 - planeController.sensitivity * 10);
                    yRot -= Input.GetAxis("Vertical") / (15 - planeController.sensitivity * 10);
                    yRot = Mathf.Clamp(yRot, 10, 170);
                    // With yRot 90, y is 0 and distanceFloat equals defDistance; at the clamp 170,
                    // y ≈ 0.89·defDistance and distanceFloat ≈ 0.17·defDistance, so the camera
                    // sits high and close in.
                    float y = (((yRot - 90) / 90) * defDistance);
                    distanceFloat = Mathf.Sin(yRot * Mathf.Deg2Rad) * defDistance;
                    planeDistance = new Vector3(Mathf.Cos(xRot * Mathf.Deg2Rad) * distanceFloat, y, -(Mathf.Sin(xRot * Mathf.Deg2Rad) * distanceFloat));
                }
                else
                {
                    if (Input.GetKey(KeyCode.C))
                    {
                        xRot = defXRot;
                        yRot = defYRot;
                    }
                    planeDistance = defaultPos;
                    // F shows the default offset mirrored to the plane's other side; without F the
                    // stored orbit angles are used.
                    if (Input.GetKey(KeyCode.F))
                    {
                        planeDistance.x *= -1;
                    }
                    else
                    {
                        float y = (((yRot - 90) / 90) * defDistance);
                        distanceFloat = Mathf.Sin(yRot * Mathf.Deg2Rad) * defDistance;
                        planeDistance = new Vector3(Mathf.Cos(xRot * Mathf.Deg2Rad) * distanceFloat, y, -(Mathf.Sin(xRot * Mathf.Deg2Rad) * distanceFloat));
                    }
                }

                // The offset is along the plane's right, up and forward axes, so the camera turns
                // with the plane.
                Vector3 camPos = plane.transform.position
                            + (planeRight * planeDistance.x)
                            + (plane.transform.up * planeDistance.y)
                            + (plane.transform.forward * planeDistance.z);
                if (camPos.y < minHeight) camPos.y = minHeight;
                transform.position = camPos;
                transform.LookAt(plane.transform, Vector3.up);
                // Saved for the crashed branch, which has to keep the camera where it was when the
                // plane stopped.
                planeDifference = plane.transform.position - transform.position;

            }
            planePrevRot = plane.transform.rotation.eulerAngles;
        }
    }

    public void ResetClicked()
    {
        isCrashed = false;
        // The offset is added in world axes, not the plane's axes; the next Update moves the
        // camera back to its orbit position.
        transform.position = plane.transform.position + planeDistance;
    }

    /// <summary>
    /// When exactly one terrain is active it is returned without setting overWorld; otherwise a
    /// null result means no terrain is named for the cell.
    /// </summary>
    public Terrain GetClosestCurrentTerrain(Vector3 playerPos)
    {
        Terrain[] activeTer = Terrain.activeTerrains;
        if (activeTer.Length == 1)
        {
            return Terrain.activeTerrain;
        }

        int xTer = 0;
        int zTer = 0;

        // Rounds down to a multiple of 1000: x = 2500 gives 2000, x = -500 gives -1000, and x = 0
        // (Mathf.Sign gives 1) gives 0.
        if (Mathf.Sign(playerPos.x) == 1)
        {
            for (int i = 0; i < playerPos.x; i+=1000)
            {
                xTer = i;
            }
        }else if(Mathf.Sign(playerPos.x) == -1)
        {
            for (int i = 0; i >= playerPos.x; i-=1000)
            {
                xTer = i-1000;
            }
        }

        if (Mathf.Sign(playerPos.z) == 1)
        {
            for (int i = 0; i < playerPos.z; i += 1000)
            {
                zTer = i;
            }
        }else if(Mathf.Sign(playerPos.z) == -1)
        {
            for (int i = 0; i >= playerPos.z; i -= 1000)
            {
                zTer = i - 1000;
            }
        }

        Vector3 currTerCoord = new Vector3(xTer, 0, zTer);
        // The name is built with Vector3's default string format, and the tile at the origin is
        // looked up under the plain name "Terrain".
        string theName = string.Format("Terrain_{0}", currTerCoord);
        if(theName == "Terrain_(0.0, 0.0, 0.0)")
        {
            theName = "Terrain";
        }
        foreach (Terrain ter in activeTer)
        {
            if (ter.transform.name == theName)
            {
                planeController.overWorld = true;

                return ter;
            }
        }
        return null;
    }

}
