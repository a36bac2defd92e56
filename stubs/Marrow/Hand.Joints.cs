// Stand-in for the Marrow SDK's hand (Il2CppSLZ.Marrow.Hand) holding a grip on a jointed body: a
// body held in place on another by a ConfigurableJoint (a steering wheel on its car) does not follow
// the hand freely; it only turns about the joint's axis, at the joint's anchor, as the hand turns.
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public partial class Hand
    {
        /// <summary>true when the held body is on such a joint; it is turned the way the hand turned about the axis.</summary>
        bool Turn(Transform body)
        {
            ConfigurableJoint j = body.GetComponent<ConfigurableJoint>();
            if (j == null || j.connectedBody == null || j.xMotion != ConfigurableJointMotion.Locked
                || j.yMotion != ConfigurableJointMotion.Locked || j.zMotion != ConfigurableJointMotion.Locked) return false;
            if (j.angularXMotion == ConfigurableJointMotion.Locked) return true;
            Vector3 axis = body.TransformDirection(j.axis).normalized;
            Vector3 pivot = body.TransformPoint(j.anchor);
            // The part of the hand's turn (from where the body is to where the hand would put it) about the axis.
            Quaternion d = transform.rotation * heldRot * Quaternion.Inverse(body.rotation);
            float angle = Mathf.DeltaAngle(0f, 2f * Mathf.Atan2(d.x * axis.x + d.y * axis.y + d.z * axis.z, d.w) * Mathf.Rad2Deg);
            Quaternion turn = Quaternion.AngleAxis(angle, axis);
            body.SetPositionAndRotation(pivot + turn * (body.position - pivot), turn * body.rotation);
            return true;
        }
    }
}
