/*
 * Declares an empty MonoBehaviour with no fields or methods.
 */
using MasterServerToolkit.MasterServer;
using UnityEngine;

public class ServersSpawner : MonoBehaviour
{
}
