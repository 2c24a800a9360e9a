/*
 * Describes how a player holds a pet: three angles per arm plus the pet's up, side and forward
 * offset. There is one fixed pose for first-person view and another for third-person view.
 */
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;

namespace CozyPet
{
    internal sealed class CarryPose
    {
        /// <summary>
        /// Any field not set by DefaultFor stays 0.
        /// </summary>
        public float LeftRaise, LeftSpread, LeftElbow, RightRaise, RightSpread, RightElbow, PetUp, PetSide, PetForward;

        /// <summary>Arm angles and pet offset for carrying, in first- or third-person view.</summary>
        public static CarryPose DefaultFor(PetSpecies s, bool firstPerson)
        {
            if (!firstPerson)
                return new CarryPose { LeftRaise = -17f, LeftSpread = -10f,
                    RightRaise = 51f, RightSpread = -30f,
                    PetUp = 0.13f, PetSide = -0.19f, PetForward = 0.1f };
            // In first person the elbows and the right spread keep their zero defaults.
            return new CarryPose { LeftRaise = 9f, LeftSpread = 2f, RightRaise = 60f,
                PetUp = 0.34f, PetSide = -0.19f, PetForward = 0.07f };
        }

        /// <summary>Sleep clip the carried pet plays.</summary>
        public string ClipFor(PetSpecies s)
        {
            // Cat plays LoafSleep; every other species plays Sleep.
            return s == PetSpecies.Cat ? "LoafSleep" : "Sleep";
        }

        // false when every arm angle is zero
        public bool ArmsChanged => LeftRaise != 0f || LeftSpread != 0f || LeftElbow != 0f ||
            RightRaise != 0f || RightSpread != 0f || RightElbow != 0f;
    }
}
