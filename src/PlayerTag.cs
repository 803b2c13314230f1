/*
 * Server-side pickup left in the world: the server detects a live player entering its trigger,
 * credits that player's team once, tells clients through ClaimFeedbackClientRpc, and destroys the
 * object after a short feedback wait or when its lifetime runs out. Non-server peers only ask the
 * server for the tag's team on spawn.
 */
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

public partial class PlayerTag : NetworkBehaviour
{
    [SerializeField] private LayerMask _layerMask;
    [SerializeField] private MeshRenderer _renderer;
    [SerializeField] private Material _teamAMat;
    [SerializeField] private Material _teamBMat;
    /// <summary>
    /// Seconds of FixedUpdate time before the tag removes itself unclaimed.
    /// </summary>
    [SerializeField, SnapRange(1, 180, 0.5f)] private float _lifetime;
    [SerializeField] private float _feedbackDuration;

    private const string _logStart = "[PlayerTag]";
    private const float _sendTime = 0.3f;
    
    private bool _claimed;
    private float _timePassed;
    private TeamName _teamName;
    
    private Team _teamA;
    private Team _teamB;
    
    private bool _feedbackWaitActive;
    private float _feedbackWaitTime;
    
    public UnityEvent PickupHappened;

    private void Awake()
    {
        // Stops FixedUpdate on every peer except the server; OnTriggerEnter keeps its own IsServer
        // check because Unity still sends trigger messages to disabled behaviours.
        if (!Utils.IsServer) enabled = false;
    }

    public void InitServer(TeamName team, Team teamA, Team teamB)
    {
        _teamName = team;
        
        _teamA = teamA;
        _teamB = teamB;
    }

    private void InitClient(TeamName teamName)
    {
        // Red selects the team A material; every other team name falls to team B.
        _renderer.material = teamName == TeamName.Red ? _teamAMat : _teamBMat;
    }

    public override void OnNetworkSpawn()
    {
        if (!Utils.IsServer)  RequestInitServerRpc();

        base.OnNetworkSpawn();
    }
    
    [ServerRpc(RequireOwnership = false)]
    private void RequestInitServerRpc()
    {
        // Answers with the team stored by InitServer, which TagSpawner calls before spawning the
        // object.
        if (Utils.HasClients) InitClientRpc(_teamName);
    }

    private void FixedUpdate()
    {
        if (!Utils.IsServer) return;

        // Lifetime is checked before the claim wait, so an expired tag is removed even while its
        // feedback wait is running.
        if (_timePassed >= _lifetime)
        {
            Dispose();
            
            return;
        }

        _timePassed += Time.deltaTime;

        if (_feedbackWaitActive)
        {
            // After a claim the tag lingers for _feedbackDuration plus 0.3 s; with a duration of 1
            // it is destroyed after about 1.3 s of fixed steps.
            if (_feedbackWaitTime >= _feedbackDuration + _sendTime)
            {
                Dispose();

                return;
            }

            _feedbackWaitTime += Time.deltaTime;
        }
    }

    private void OnTriggerEnter(Collider other)
    {
        if (!Utils.IsServer) return;
        
        if (_claimed) return;
        
        // Layer and Player are both taken from the root, so a hit on any child collider of a
        // player counts.
        var otherLayer = other.transform.root.gameObject.layer;

        if (!Utils.HasLayer(_layerMask, otherLayer)) return;

        Logger.Log($"{_logStart} [OnTriggerEnter] col entered: {other.name}");
        
        if (!other.transform.root.TryGetComponent(out Player player)) return;

        if (!player.Alive) return;

        Claim(player);
    }

    private void Claim(Player playerIn)
    {
        Logger.Log($"{_logStart} Claimed by player {playerIn.OwnerClientId} from team: {playerIn.TeamName}!");
        
        // Set first so that later overlaps cannot claim the same tag again.
        _claimed = true;
        
        // Credits the claiming player's team, not the team the tag was spawned for.
        if (playerIn.TeamName != TeamName.Red)
            _teamB.OnTagClaimed();
        else
            _teamA.OnTagClaimed();
        
        if (Utils.HasClients) ClaimFeedbackClientRpc();

        _feedbackWaitActive = true;
    }
    
    [ClientRpc]
    private void ClaimFeedbackClientRpc()
    {
        Logger.Log($"{_logStart} [ClaimFeedbackClientRpc]");
        
        PickupHappened?.Invoke();
    }
    
    private void Dispose()
    {
        // Blocks further claims until the deferred Destroy removes the object at the end of the
        // frame.
        _claimed = true;
        
        enabled = false;
        
        Destroy(gameObject);
    }
}
