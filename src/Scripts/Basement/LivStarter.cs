/*
 * Handles the LIV object for a player: Awake logs, then destroys the LIV object and this
 * component, while Start activates LIV only for a local or offline player and destroys both
 * otherwise.
 */
using UnityEngine;

public class LivStarter : MonoBehaviour
{
    #region Fields

        [SerializeField]
        private NetworkPlayer _player = null;
        [SerializeField]
        private GameObject _liv = null;
        private const string _logStart = "[LivStarter]";

        #endregion

    #region Unity Events ========================================================================

        private void Awake()
        {
            Logger.Log($"{_logStart} Not a win platform. Destroying");
            Destroy(_liv);
            Destroy(this);
        }

        private void Start()
        {
            // Remote players' copies never activate LIV.
            if (!_player.IsLocalOrOffline)
            {
                Destroy(_liv);
                Destroy(this);
                return;
            }
            
            Logger.Log($"{_logStart} Starting LIV service");
            _liv.SetActive(true);
        }
        #endregion
}
