// Stand-in for the game (Valheim): holds only what this project uses.
// How far around a sector ZDOMan.FindSectorObjects looks: sectors within m_area of the centre count as
// near; those further out but within m_area + m_distantArea count as distant (only for distant objects).
public struct SimulationDistance
{
    public int m_area;
    public int m_distantArea;
    public bool m_includeNearInDistant;

    public SimulationDistance(int area, int distantArea, bool includeNearInDistant)
    {
        m_area = area;
        m_distantArea = distantArea;
        m_includeNearInDistant = includeNearInDistant;
    }
}
