// Stand-in for the game's collectibles: fake items in the scene stand for real items (amulets among
// them) until picked up; the manager lists them by index and keeps the indexes already picked up.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Zorro.Core;

public class AmuletBase : MonoBehaviour { public int amuletIndex; }

public class FakeItem : MonoBehaviour
{
    public int index;
    public bool pickedUp;
    public GameObject realItemPrefab;
}

public class FakeItemManager : Singleton<FakeItemManager>
{
    public class FakeItemData { public List<int> hiddenItems = new List<int>(); }
    List<FakeItem> allFakeItems = new List<FakeItem>();
    public FakeItemData fakeItemData = new FakeItemData();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshList() => allFakeItems = FindObjectsByType<FakeItem>(FindObjectsInactive.Include, FindObjectsSortMode.None).ToList();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryGetFakeItem(int index, out FakeItem item)
    {
        item = allFakeItems.FirstOrDefault(i => i && i.index == index);
        return item;
    }
}
