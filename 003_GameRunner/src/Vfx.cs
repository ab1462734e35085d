/*
 * Turns a tree of effect nodes into per-frame sprite and stroke lists, expands those into
 * camera-facing triangle buffers, and works out how scene meshes are placed. VfxEval carries time,
 * particle identity, seed and the transform built up so far down the tree. EmitNode spawns timed
 * particles, AtNode stacks offsets, and DrawNode hands the eval to a Shape that appends to the
 * VfxFrame. A work counter passed by ref through every Sample caps drawing at 2048 per pass.
 * VfxMesh.Build then fills separate alpha and additive float buffers, while VisualPlan sorts a
 * mesh into figure, sprite or moving and supplies its point transforms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using SceneMaker;
using World;

namespace GameRunner;

/// <summary>
/// Immutable context for sampling a node; Yaw is in degrees and is converted to radians wherever it
/// rotates a point.
/// </summary>
internal readonly struct VfxEval
{
    public VfxEval(double elapsed,double age,double time,int index,long seed,Vec3 position,double yaw,double scale){
        Elapsed=elapsed;Age=age;Time=time;Index=index;Seed=seed;Position=position;Yaw=yaw;Scale=scale;
    }
    public double Elapsed{get;}public double Age{get;}public double Time{get;}public int Index{get;}public long Seed{get;}
    public Vec3 Position{get;}public double Yaw{get;}public double Scale{get;}
    /// <summary>
    /// Starts a particle: it replaces the age, time, index and seed but keeps the inherited
    /// transform, so a particle spawns where its emitter sits.
    /// </summary>
    public VfxEval Particle(double age,double time,int index,long seed)=>new(Elapsed,age,time,index,seed,Position,Yaw,Scale);
    /// <summary>
    /// Nests a child transform. The offset is scaled by the parent Scale and rotated by the parent
    /// Yaw, yaws add and scales multiply. With Scale 2 and Yaw 90, an offset (1,0,0) becomes
    /// RotateY((2,0,0)) about the current Position.
    /// </summary>
    public VfxEval Transform(Vec3 position,double yaw,double scale)=>
        new(Elapsed,Age,Time,Index,Seed,Position+World.World.RotateY(position*Scale,Yaw*Math.PI/180),Yaw+yaw,Scale*scale);
    public Vec3 Point(Vec3 local)=>Position+World.World.RotateY(local*Scale,Yaw*Math.PI/180);
}
internal static class VfxNumber
{
    const double Limit=1_000_000;
    /// <summary>
    /// Rejects NaN, infinity and any magnitude above one million; shapes use this to drop a draw
    /// instead of emitting bad geometry.
    /// </summary>
    public static bool Valid(double value)=>!double.IsNaN(value)&&!double.IsInfinity(value)&&Math.Abs(value)<=Limit;
    public static bool Valid(Vec3 value)=>Valid(value.X)&&Valid(value.Y)&&Valid(value.Z);
    public static double Require(double value,string name)
    {
        if(!Valid(value))throw new FormatException(name+" must be a finite number");
        return value;
    }
}
internal readonly struct Signal
{
    readonly Func<VfxEval,double> _at;
    public Signal(Func<VfxEval,double> at)=>_at=at;
    public double At(VfxEval eval)=>_at(eval);
    /// <summary>
    /// The lambda captures the value, so every eval returns the same number.
    /// </summary>
    public static Signal Const(double value)=>new(_=>value);
    public static Signal Zero=>Const(0);
    public static Signal One=>Const(1);
}
internal readonly struct VecSignal
{
    public VecSignal(Signal x,Signal y,Signal z){X=x;Y=y;Z=z;}
    public Signal X{get;}public Signal Y{get;}public Signal Z{get;}
    public Vec3 At(VfxEval eval)=>new(X.At(eval),Y.At(eval),Z.At(eval));
    public static VecSignal Zero=>new(Signal.Zero,Signal.Zero,Signal.Zero);
}
internal abstract class VfxNode
{
    public abstract double Duration{get;}
    public abstract int Peak{get;}
    /// <summary>
    /// Adds geometry to the frame; work counts draws across the whole tree for this pass.
    /// </summary>
    public abstract void Sample(VfxEval eval,VfxFrame frame,ref int work);
}
internal sealed class GroupNode(IReadOnlyList<VfxNode> children):VfxNode
{
    /// <summary>
    /// The group lasts as long as its longest child; Peak adds up because every child is sampled.
    /// </summary>
    public override double Duration=>children.Max(x=>x.Duration);
    public override int Peak=>children.Sum(x=>x.Peak);
    public override void Sample(VfxEval eval,VfxFrame frame,ref int work){foreach(VfxNode item in children)item.Sample(eval,frame,ref work);}
}
internal sealed class EmitNode(int count,double over,double life,double delay,int seed,int key,VfxNode child):VfxNode
{
    /// <summary>
    /// Duration covers the last birth at delay+over plus one full life; Peak assumes every particle
    /// is alive at once.
    /// </summary>
    public override double Duration=>delay+over+life;public override int Peak=>count*child.Peak;
    public override void Sample(VfxEval eval,VfxFrame frame,ref int work)
    {
        for(int i=0;i<count;i++)
        {
            // Births are spread evenly from delay to delay+over. With count 3, over 2 and delay 1,
            // births fall at 1, 2 and 3; at Time 2.5 with life 1 only particle 1 (age 0.5, Age
            // 0.5) is drawn.
            double birth=delay+(count==1?0:over*i/(count-1)),age=eval.Time-birth;
            if(age<0||age>life)continue;
            child.Sample(eval.Particle(age/life,age,i,Hash(eval.Seed,key,seed,i)),frame,ref work);
            // Stops emitting once the shared draw budget is used up, so later particles are
            // dropped for this pass.
            if(work>=2048)return;
        }
    }
    /// <summary>
    /// Deterministic mix of the parent seed, emitter key, emitter seed and index, so a given
    /// particle gets the same seed on every pass; &gt;&gt;&gt; is an unsigned shift.
    /// </summary>
    static long Hash(long seed,int key,int channel,int index)
    {
        long x=seed^(uint)(key*unchecked((int)0x9E3779B1))^(uint)(channel*unchecked((int)0x85EBCA77))^(uint)(index*unchecked((int)0xC2B2AE3D));
        long z=unchecked((long)((ulong)(x^(x>>>33))*0xFF51AFD7ED558CCDUL));
        return z^(z>>>33);
    }
}
internal sealed class AtNode(VecSignal position,Signal yaw,Signal scale,VfxNode child):VfxNode
{
    public override double Duration=>child.Duration;public override int Peak=>child.Peak;
    /// <summary>
    /// The signals are evaluated with the parent eval, so they may vary with the parent particle's
    /// age or seed.
    /// </summary>
    public override void Sample(VfxEval eval,VfxFrame frame,ref int work)=>child.Sample(eval.Transform(position.At(eval),yaw.At(eval),scale.At(eval)),frame,ref work);
}
internal sealed class DrawNode(Shape shape,Paint paint):VfxNode
{
    /// <summary>
    /// Never ends by itself; lifetime comes from an enclosing EmitNode.
    /// </summary>
    public override double Duration=>double.PositiveInfinity;public override int Peak=>1;
    /// <summary>
    /// The counter goes up before the check, so draws happen while work is 0 through 2047, 2048 in
    /// all.
    /// </summary>
    public override void Sample(VfxEval eval,VfxFrame frame,ref int work){if(work++>=2048)return;shape.Draw(eval,paint,frame);}
}
internal abstract class Shape{public abstract void Draw(VfxEval eval,Paint paint,VfxFrame frame);}
internal sealed class SpriteShape(Signal size):Shape
{
    public override void Draw(VfxEval eval,Paint paint,VfxFrame frame)
    {
        double diameter=size.At(eval)*eval.Scale;var color=paint.Color(eval);
        // Skips sprites that are invisible, zero-sized or out of range.
        if(!VfxNumber.Valid(eval.Position)||!VfxNumber.Valid(diameter)||!VfxNumber.Valid(color.A)||diameter<=0||color.A<=0)return;
        frame.Sprites.Add(new(eval.Position,diameter,color,paint.Blend));
    }
}
internal sealed class StrokeShape(VecSignal from,VecSignal to,Signal width):Shape
{
    public override void Draw(VfxEval eval,Paint paint,VfxFrame frame)
    {
        double w=width.At(eval)*eval.Scale;var color=paint.Color(eval);
        Vec3 a=eval.Point(from.At(eval)),b=eval.Point(to.At(eval));
        // Also skips strokes whose ends nearly coincide, since their side vector would have no
        // direction.
        if(!VfxNumber.Valid(a)||!VfxNumber.Valid(b)||!VfxNumber.Valid(w)||!VfxNumber.Valid(color.A)||w<=0||color.A<=0||Vec3.Distance(a,b)<1e-8)return;
        frame.Strokes.Add(new(a,b,w,color,paint.Blend));
    }
}
internal readonly struct Paint
{
    readonly ColorDef _color;readonly Signal _opacity;
    public Paint(ColorDef color,Signal opacity,VfxBlend blend){_color=color;_opacity=opacity;Blend=blend;}
    public VfxBlend Blend{get;}
    /// <summary>
    /// Opacity scales only alpha; Math.Clamp lets NaN through, and the shapes' alpha check then
    /// drops it.
    /// </summary>
    public ColorDef Color(VfxEval eval)=>new(_color.R,_color.G,_color.B,Math.Clamp(_color.A*_opacity.At(eval),0,1));
}
public static class VfxMesh
{
    /// World-space quads, two triangles each. Blend is a per-triangle property of
    /// the binding, so it splits into separate alpha and additive buffers.
    public static VfxBatch Build(VfxFrame frame,Camera.Rig rig)
    {
        var alpha=new List<float>();var additive=new List<float>();
        Vec3 planeForward=rig.Fwd.Normalized;
        // Right is the horizontal axis of the camera plane; it falls back to the X axis when the
        // cross product has almost no length.
        Vec3 right=Cross(new(0,1,0),planeForward).Normalized;
        if(right.LengthSquared<1e-12)right=new(1,0,0);
        // Up completes the basis, so sprite quads lie flat in the camera plane.
        Vec3 up=Cross(planeForward,right).Normalized;
        foreach(var item in frame.Sprites)
        {
            double h=item.Size/2;
            var c=item.Position;
            // Corners go counter-clockwise from bottom-left, half the diameter from the center on
            // each axis.
            Vec3 p0=c-right*h-up*h,p1=c+right*h-up*h,p2=c+right*h+up*h,p3=c-right*h+up*h;
            Quad(Buffer(item.Blend,alpha,additive),p0,p1,p2,p3,item.Color);
        }
        foreach(var item in frame.Strokes)
        {
            Vec3 axis=item.To-item.From;
            Vec3 toEye=rig.Eye-(item.From+item.To)*.5;
            // Side is perpendicular to both the stroke and the direction to the eye, so the ribbon
            // turns its face toward the camera.
            Vec3 side=Cross(axis,toEye).Normalized;
            if(side.LengthSquared<1e-12)side=right;
            side*=item.Width/2;
            Quad(Buffer(item.Blend,alpha,additive),item.From-side,item.To-side,item.To+side,item.From+side,item.Color);
        }
        // Each vertex is 7 floats (xyz, rgba) and each quad is 6 vertices, so 42 floats per sprite
        // or stroke.
        return new(alpha.ToArray(),additive.ToArray());
    }
    static List<float> Buffer(VfxBlend blend,List<float> alpha,List<float> additive)=>blend==VfxBlend.Add?additive:alpha;
    static void Quad(List<float> dst,Vec3 p0,Vec3 p1,Vec3 p2,Vec3 p3,ColorDef color)
    {
        Vertex(dst,p0,color);Vertex(dst,p1,color);Vertex(dst,p2,color);
        // Two triangles sharing the p0–p2 diagonal.
        Vertex(dst,p0,color);Vertex(dst,p2,color);Vertex(dst,p3,color);
    }
    static void Vertex(List<float> dst,Vec3 p,ColorDef color)
    {
        dst.Add((float)p.X);dst.Add((float)p.Y);dst.Add((float)p.Z);
        dst.Add((float)color.R);dst.Add((float)color.G);dst.Add((float)color.B);dst.Add((float)color.A);
    }
    static Vec3 Cross(Vec3 a,Vec3 b)=>new(a.Y*b.Z-a.Z*b.Y,a.Z*b.X-a.X*b.Z,a.X*b.Y-a.Y*b.X);
}
public sealed class VisualPlan
{
    VisualPlan(SceneMaker.MeshInstance mesh,SceneMaker.ColorDef color,bool figure,bool sprite,bool moves,bool canvas,
        double halfW,double halfH,int bands)
    {
        Mesh=mesh;Color=color;Figure=figure;Sprite=sprite;Moves=moves;Canvas=canvas;
        HalfW=halfW;HalfH=halfH;Bands=bands;
    }
    public SceneMaker.MeshInstance Mesh{get;}public SceneMaker.ColorDef Color{get;}public bool Figure{get;}public bool Sprite{get;}
    public bool Moves{get;}public bool Canvas{get;}public double HalfW{get;}public double HalfH{get;}public int Bands{get;}
    /// <summary>
    /// Returns a pair of point mappings. Static meshes use the baked LocalToWorld matrix for both,
    /// while moving ones look up their entity on each call.
    /// </summary>
    public static (Func<Vec3,Vec3> Pos,Func<Vec3,Vec3> Nrm)Transforms(World.World world,SceneMaker.MeshInstance mesh,bool moves)
    {
        if(!moves)return(p=>mesh.LocalToWorld.TransformPoint(p),p=>mesh.LocalToWorld.TransformPoint(p));
        // A missing entity leaves the point unchanged; Pos only maps into grip space for a held
        // entity, and Nrm also applies the entity's current world transform at world.Time.
        return(p=>{var e=world.Get(mesh.EntityId);return e==null?p:LocalPoint(e,p);},p=>{var e=world.Get(mesh.EntityId);return e==null?p:DynamicPoint(world,e,p);});
    }
    static Vec3 DynamicPoint(World.World world,World.Entity e,Vec3 p)=>
        SceneMaker.Mat4.FromTransform(new SceneMaker.TransformDef(world.WorldPosition(e),world.WorldRotationAt(e,world.Time),e.Scale))
            .TransformPoint(LocalPoint(e,p));
    static Vec3 LocalPoint(World.Entity e,Vec3 p)=>e.HeldSocket!=null&&e.Grip!=null?e.Grip.ToLocal(p):p;
    public static VisualPlan Build(World.World world,SceneMaker.MeshInstance mesh,bool canvas,RenderConfig? render=null)
    {
        var owner=world.Get(mesh.EntityId);
        bool sprite=mesh.Billboard!=SceneMaker.BillboardMode.None;
        // Figure and Sprite cannot both be true: a billboard with an animated owner is a figure,
        // any other billboard is a plain sprite.
        bool figure=sprite&&owner is{Animate:true};
        var size=mesh.WorldBounds;
        // Only non-billboard meshes with an owner count as moving: driven, takeable, spinning, or
        // targeted by a persona action.
        bool moves=!sprite&&owner!=null&&(mesh.Driven||owner.Takeable||owner.AngularVelocity.LengthSquared>1e-12
            ||ChangesTransform(world,owner.Id));
        // Half extents come from the world bounds and are zero for meshes that are not billboards.
        return new(mesh,Materials.Resolve(mesh.Material),figure,sprite&&!figure,moves,canvas,
            sprite?(size.Max.X-size.Min.X)*.5:0,sprite?(size.Max.Y-size.Min.Y)*.5:0,Materials.Bands(mesh.Material,render));
    }
    /// <summary>
    /// Scans every action effect of every entity, so the cost grows with the whole world for each
    /// mesh built.
    /// </summary>
    static bool ChangesTransform(World.World world,string id)
    {
        var owner=world.Get(id);
        foreach(var use in world.Entities)
            foreach(var action in PersonaSystem.Actions(world,use))
            foreach(var effect in action.Effects)
                if((effect.Field is"pos"or"shift"or"rot")&&!effect.Subject.IsWorld
                    &&(!effect.Subject.IsRole?effect.Subject.Name==id
                        :effect.Subject.Name=="target"&&use.Id==id||effect.Subject.Name=="actor"&&owner?.Person==true))
                    return true;
        return false;
    }
}
