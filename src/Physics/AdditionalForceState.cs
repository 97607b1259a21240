/*
 * Describes one force, impulse or torque to apply to a rigidbody, with flags saying whether it
 * runs locally and whether it is sent to other peers, and serializes it after the StateSyncBase
 * fields as a Vector3 and three ints. Exec applies it at most once until ClearExecuted resets the
 * guard.
 */
using UnityEngine;
using UnityEngine.Networking;

namespace SOLROREL.Physics
{
    public class AdditionalForceState : StateSyncBase
    {
        public Vector3 CachedForce;
        public ForceFlag ForceType;
        public ExecuteFlag ExeType;
        public ClearFlag ClearType;
        bool bExecuted = false;

        public AdditionalForceState() { }

        public AdditionalForceState(Vector3 force, ForceFlag fType, ExecuteFlag eType, ClearFlag cType)
        {
            CachedForce = force;
            ForceType = fType;
            ExeType = eType;
            ClearType = cType;
        }

        public override void Deserialize(NetworkReader reader)
        {
            base.Deserialize(reader);
            this.CachedForce = reader.ReadVector3();
            this.ExeType = (ExecuteFlag)reader.ReadInt32();
            this.ClearType = (ClearFlag)reader.ReadInt32();
            this.ForceType = (ForceFlag)reader.ReadInt32();
        }
        public override void Serialize(NetworkWriter writer)
        {
            base.Serialize(writer);
            writer.Write(this.CachedForce);
            // A force meant for other peers is rewritten on the wire so receivers run it locally,
            // do not forward it again, and clear it after one use. Example: ExeType SyncToOther
            // alone goes out as RunLocal; the XOR clears SyncToOther because the check above
            // proved it set.
            if ((this.ExeType & ExecuteFlag.SyncToOther) == ExecuteFlag.SyncToOther)
            {
                var syc = this.ExeType;
                syc |= ExecuteFlag.RunLocal;
                syc ^= ExecuteFlag.SyncToOther;
                writer.Write((int)syc);
                writer.Write((int)ClearFlag.Once);
            }
            else
            {
                writer.Write((int)this.ExeType);
                writer.Write((int)this.ClearType);
            }
            writer.Write((int)this.ForceType);
        }

        public void Exec(Rigidbody bRigidBody)
        {
            if (bExecuted)
                return;
            bExecuted = true;
            // Skipped unless RunLocal is set; a ForceType outside the three checked values applies
            // nothing but still counts as executed.
            if ((this.ExeType & ExecuteFlag.RunLocal) == ExecuteFlag.RunLocal)
            {
                if (this.ForceType == ForceFlag.Impluse)
                    bRigidBody.AddForce(CachedForce, ForceMode.Impulse);
                else if (this.ForceType == ForceFlag.Force)
                    bRigidBody.AddForce(CachedForce);
                else if (this.ForceType == ForceFlag.Torque)
                    bRigidBody.AddTorque(CachedForce);
            }
        }

        public void ClearExecuted()
        {
            bExecuted = false;
        }

        public bool NeedSync()
        {
            return (this.ExeType & ExecuteFlag.SyncToOther) == ExecuteFlag.SyncToOther;
        }

        public override string ToString()
        {
            return string.Format("ExeType={0}, ClearType={1}, ForceType={2}", this.ExeType, this.ClearType, this.ForceType);
        }
    }
}
