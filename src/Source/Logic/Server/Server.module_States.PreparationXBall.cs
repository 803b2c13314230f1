/*
 * Preparation variant that, on every round except the first, asks the client-server interactor to
 * swap start areas. It then runs the usual preparation entry through a delayed Utils.W2Frames call
 * rather than directly.
 */
using UnityEngine;
using UnityEngine.Events;

[CreateAssetMenu(fileName = "NewState", menuName = "SO/Game Mode/States/PreparationXBall", order = 51)]
public class PreparationXBall : Preparation
{
    public override void OnEnteredStarted()
    {
        if (!GameMode.FirstRound())
        {
            SwapStartAreas();
        }
        
        Utils.W2Frames(base.OnEnteredStarted);
    }

    private void SwapStartAreas()
    {
        GameMode.ClientServerInteractor.SwapStartAreasRequest();
    }
}
