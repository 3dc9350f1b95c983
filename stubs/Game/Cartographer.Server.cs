// Stand-in for the game: what the Cartographer's server side reads of the world's objects. A container (a
// grave's too) keeps its items in its object, under ZDOVars.s_items, as the server reads them back.
public partial class Container
{
    /// <summary>Keeps the items in the object: the layout (108), their count as a ushort, then each item's name and stack.</summary>
    public void Save()
    {
        var pkg = new ZPackage();
        pkg.Write(108);
        pkg.Write((ushort)m_inventory.GetAllItems().Count);
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name);
            pkg.Write(item.m_stack);
        }
        m_nview.GetZDO().Set(ZDOVars.s_items, pkg.GetArray());
    }
}
