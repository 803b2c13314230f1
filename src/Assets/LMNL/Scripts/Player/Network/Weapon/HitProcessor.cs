/*
 * Checks a reported hit and applies it. ProcessHit checks the round state, friendly fire and rtt.
 * Process then looks up the hit and shooting players among Netcode's connected clients and skips
 * immortal targets and pings of HitSkipPing or more. The hit is applied only when its point lies
 * within _maxDelta of the target's position. A missing shooter doesn't stop the hit, only the
 * shooter notification.
 */
using Unity.Netcode;
using UnityEngine;

public class HitProcessor : MonoBehaviour
{
    [SerializeField] private Game _game;
    [SerializeField] private float _maxDelta;

    private const string _logStart = "[HitProcessor]";
    public const int HitSkipPing = 250;

    public void ProcessHit(ulong shooterId, ulong playerHitId, ulong rtt, float ping, Vector3 shootPos, Vector3 hitPos)
    {
        // Every check runs; msg keeps only the last failing check's text for the log.
        bool validate = true;
        string msg = string.Empty;
        if (_game == null)
        {
            msg = "Game is null. ";
            validate = false;
        }
        if (!(_game.GameMode.State is InRound))
        {
            msg = "Game state is not InRound. ";
            validate = false;
        }

        if (!_game.GameMode.ModeInfo.FriendlyFire && _game.GameMode.SameTeam(playerHitId, shooterId))
        {
            msg = "Friendly fire is disabled! ";
            validate = false;
        }

        if (rtt >= 300)
        {
            msg = "Rtt/2 >= 300. ";
            validate = false;
        }

        if (!validate)
        {
            Logger.Log(_logStart + " " + msg + " Skipping hit processing");
            return;
        }

        Process(shooterId, playerHitId, rtt, ping, shootPos, hitPos);
    }

    private void Process(ulong shooterId, ulong playerHitId, ulong rtt, float ping, Vector3 shootPos, Vector3 hitPos)
    {
        if (!Utils.NGOContains(playerHitId))
        {
            Logger.LogError($"{_logStart} NGO doesn't contain client with playerHitId {playerHitId}");
            return;
        }

        // ConnectedClients is indexed only after NGOContains has confirmed the id.
        NetworkObject playerHitNO = NetworkManager.Singleton.ConnectedClients[playerHitId].PlayerObject;

        if (playerHitNO == null)
        {
            Logger.LogError("[HitProcessor] playerHitNO is null!");
            return;
        }

        Player _playerHit = playerHitNO.GetComponent<Player>();

        Logger.Log($"[HitProcessor] [Process]; " +
                   $"shooter id: {shooterId}; " +
                   $"player hit id: {playerHitId}; " +
                   $"NetworkHit: {_playerHit.Network.Alive}; " +
                   $"Rtt/2: {rtt}; " +
                   $"Ping: {ping}; " +
                   $"Immortal: {_playerHit.Network.Immortal}");

        if (_playerHit.Network.Immortal) return;


        if (ping >= HitSkipPing) return;

            
        Vector3 playerPos = _playerHit.transform.position;
        // Offset from the target's origin to the hit point; for example, 0.5 m above the origin
        // with _maxDelta 1 passes.
        Vector3 HitPosAdj = hitPos - playerPos;

        Player shooter = null;

        // A missing shooter is logged but doesn't cancel the hit.
        if (!Utils.NGOContains(shooterId))
        {
            Logger.LogError($"{_logStart} NGO doesn't contain client with shooterId {shooterId}");
        }
        else
        {
            NetworkObject shooterPlayer = NetworkManager.Singleton.ConnectedClients[shooterId].PlayerObject;

            if (shooterPlayer != null)
            {
                shooter = shooterPlayer.GetComponent<Player>();
            }
        }

        if (HitPosAdj.magnitude < _maxDelta)
        {
            _playerHit.Network.ApplyHit(_playerHit.Network, shooter != null ? shooter.Network : null, shootPos, hitPos);
            if (shooter != null)
            {
                shooter.Network.NotifyHitHappened(hitPos);
            }
        }
    }
}
