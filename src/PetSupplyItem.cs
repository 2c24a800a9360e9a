/*
 * The grabbable shop item (pet food, carrier, cushion). PetItems adds one to each item prefab and
 * sets its Kind; its start sets up its looks, and using it while held hands it to the pet world.
 */
using UnityEngine;

namespace CozyPet
{
    internal sealed class PetSupplyItem : GrabbableObject
    {
        public SupplyKind Kind;

        public override void Start()
        {
            base.Start();
            PetItems.EnsureVisual(this);
        }

        public override void ItemActivate(bool used, bool buttonDown = true)
        {
            base.ItemActivate(used, buttonDown);
            if (buttonDown && playerHeldBy != null && PetWorld.Active != null)
                PetWorld.Active.UseSupply(this, playerHeldBy);
        }
    }
}
