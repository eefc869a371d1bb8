/*
 * A collectable item that returns its two public string fields as its display name and
 * description, ignoring the read source; both fields default to empty.
 */
namespace ShardVariants;

#nullable enable
public class CustomShardItem : CollectableItemBasic
{
    public override string GetDisplayName(CollectableItem.ReadSource readSource)
    {
        return DisplayNameText;
    }

    public override string GetDescription(CollectableItem.ReadSource readSource)
    {
        return DescriptionText;
    }

    public string DisplayNameText = "";

    public string DescriptionText = "";
}
