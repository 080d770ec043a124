/*
 * Names a server cluster with its address and a ping that starts at -1.
 */
namespace Normal.Realtime.Native {
public struct Cluster {
    public readonly string name;
    public readonly string address;
    public int ping;

    public Cluster(string name, string address) {
        this.name    = name;
        this.address = address;
        this.ping    = -1;
    }
}
}
