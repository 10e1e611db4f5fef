/*
 * Plays one sound when spawned, chosen from synced flags.
 */
using UnityEngine;
using UnityEngine.Networking;

public class ExplosionController : NetworkBehaviour
{
    [SyncVar]
    public bool isHit;
    [SyncVar]
    public bool isGround;
    public AudioClip groundSound;
    public AudioClip hitSound;
    public AudioClip explosionSound;

    // Start is called before the first frame update
    void Start()
    {
        AudioSource aS = GetComponent<AudioSource>();
        // isGround wins over isHit and uses the explosion clip, heard up to 1000 units at full
        // volume; otherwise hitSound or groundSound plays.
        if (isGround)
        {
            aS.clip = explosionSound;
            aS.maxDistance = 1000;
            aS.volume = 1;
        }else if (isHit)
        {
            aS.clip = hitSound;
        }
        else
        {
            aS.clip = groundSound;
        }
        aS.Play();
    }

    // Update is called once per frame
    void Update()
    {

    }
}
