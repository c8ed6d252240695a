/*
 * Builds a lookup from a character's skeleton bones to fixed joint labels. It covers the spine
 * chain from root to head and the left and right legs, collars and arms.
 */
using System;
using System.Collections.Generic;
using telriNor.CharacterAnimation;


public class BoneNameMap : BoneMapping
{
    static private Dictionary<Bone3D, String> BuildBoneNames(Character3D character)
    {
        // The collection initializer calls Add for each pair, so if two of these properties return
        // the same bone, or one returns null, construction throws instead of keeping a single
        // entry. Labels differ from the property names: MiddleSpine is stored as "UpperSpine",
        // thighs as hips, shins as knees, feet as ankles, clavicles as collars, forearms as elbows
        // and hands as wrists.
        Dictionary<Bone3D, String> names = new Dictionary<Bone3D, String>
        {
            {character.Root, "Root"},
            {character.LowerSpine, "LowerSpine"},
            {character.MiddleSpine, "UpperSpine"},
            {character.Chest, "Chest"},
            {character.Neck, "Neck"},
            {character.Head, "Head"},

            {character.LThigh, "LeftHip"},

            {character.LShin, "LeftKnee"},

            {character.LFoot, "LeftAnkle"},
            {character.LToe, "LeftToe"},

            {character.RThigh, "RightHip"},

            {character.RShin, "RightKnee"},

            {character.RFoot, "RightAnkle"},
            {character.RToe, "RightToe"},

            {character.LClavicle, "LeftCollar"},

            {character.LShoulder, "LeftShoulder"},

            {character.LForearm, "LeftElbow"},

            {character.LHand, "LeftWrist"},

            {character.RClavicle, "RightCollar"},

            {character.RShoulder, "RightShoulder"},

            {character.RForearm, "RightElbow"},

            {character.RHand, "RightWrist"},
        };

        return names;
    }        
}
