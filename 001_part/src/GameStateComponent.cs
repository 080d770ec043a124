/*
 * Exposes the synchronized GameState model; a model replacement needs no extra handling.
 */
using Normal.Realtime;

public class GameStateComponent : RealtimeComponent<GameState> {
    public GameState GameState => model;
    
    protected override void OnRealtimeModelReplaced(GameState previousModel, GameState currentModel) {}
}
