/*
 * Renders a run summary card offscreen into a texture. Build creates a hidden root holding an
 * orthographic camera that draws only the UI layer into a RenderTexture, plus a camera-space
 * canvas scaled so a fixed 1200x675 layout maps onto the chosen output size. Create picks the
 * shared colors (accent, onAccent, resultColor) and then draws each part of the card through
 * Section. The drawing uses primitives that place RectTransforms by top-left card coordinates.
 * Callers use Build, then Capture to copy the rendered pixels into an opaque Texture2D they own,
 * then Dispose to free the scene objects, the backdrop texture and the render target.
 */
using System;
using System.Collections.Generic;
using RoR2;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RunCard{
  internal class CardRenderer:IDisposable{
    /// <summary>
    /// W and H are the design size that every coordinate below is written in. X0..X1 is the
    /// right-hand content column and MW is its width (1160-372=788). UiLayer 5 is Unity's built-in
    /// UI layer, the only layer the camera draws.
    /// </summary>
    const int W=1200,H=675,UiLayer=5,X0=372,X1=1160,MW=788;
    GameObject root;
    RenderTexture target;
    Texture2D background;
    RectTransform canvasRect;
    TMP_FontAsset font;
    /// <summary>
    /// Output pixel size: the design size times the clamped scale, so scale 2 gives 2400x1350.
    /// </summary>
    int width,height;
    Color accent,onAccent,resultColor;
    static readonly Color TextMain=Hex(0xF2F4F8),TextSoft=Hex(0xB9C1D0),TextDim=Hex(0x8E98AB),
      Ink=Hex(0x0B0E14),TileBg=Hex(0x161B27),Lose=Hex(0xF0624B),Win=Hex(0x7BE08A);
    /// <summary>
    /// Scale is clamped to 1..2 before use. If Create throws part way, whatever was built so far is
    /// disposed and the exception is rethrown, so a caller never receives a half-built renderer.
    /// </summary>
    public static CardRenderer Build(CardData card,float scale){
      var renderer=new CardRenderer();
      try{ renderer.Create(card,Mathf.Clamp(scale,1f,2f)); }
      catch{ renderer.Dispose(); throw; }
      return renderer;
    }
    void Create(CardData card,float scale){
      width=Mathf.RoundToInt(W*scale);
      height=Mathf.RoundToInt(H*scale);
      font=card.font;
      PickColors(card);
      target=new RenderTexture(width,height,24,RenderTextureFormat.ARGB32);
      target.Create();
      root=new GameObject("RunCardRoot");
      // HideAndDontSave keeps the root out of the hierarchy and stops it from being saved or
      // destroyed on scene load, so only Dispose removes it.
      root.hideFlags=HideFlags.HideAndDontSave;
      // The camera is a child at this spot and sees only layer-5 objects 0.1 to 10 units in front
      // of it; the canvas at planeDistance 1 lies inside that range.
      root.transform.position=new Vector3(0f,-20000f,0f);
      var camObj=new GameObject("RunCardCamera");
      camObj.transform.SetParent(root.transform,false);
      var camera=camObj.AddComponent<Camera>();
      camera.clearFlags=CameraClearFlags.SolidColor;
      camera.backgroundColor=Hex(0x0A0D15);
      camera.orthographic=true;
      camera.cullingMask=1<<UiLayer;
      camera.nearClipPlane=0.1f;
      camera.farClipPlane=10f;
      camera.allowHDR=false;
      camera.allowMSAA=false;
      camera.useOcclusionCulling=false;
      // A depth of -100 orders this camera before cameras with a higher depth.
      camera.depth=-100f;
      camera.targetTexture=target;
      var canvasObj=new GameObject("RunCardCanvas",typeof(RectTransform));
      canvasObj.layer=UiLayer;
      canvasObj.transform.SetParent(root.transform,false);
      var canvas=canvasObj.AddComponent<Canvas>();
      // ScreenSpaceCamera sizes the canvas to the camera's target, which is the render texture,
      // not the screen.
      canvas.renderMode=RenderMode.ScreenSpaceCamera;
      canvas.worldCamera=camera;
      canvas.planeDistance=1f;
      canvas.pixelPerfect=false;
      var scaler=canvasObj.AddComponent<CanvasScaler>();
      // ConstantPixelSize with scaleFactor=scale makes one design unit equal scale pixels. The
      // canvas therefore stays W x H units at any output size, and all section coordinates stay in
      // 1200x675 space.
      scaler.uiScaleMode=CanvasScaler.ScaleMode.ConstantPixelSize;
      scaler.scaleFactor=scale;
      canvasRect=(RectTransform)canvasObj.transform;
      // Sections draw in order and later siblings draw over earlier ones, so the backdrop must
      // come first.
      Section("background",()=>{
        background=Backdrop.Build(accent,W,H);
        Picture(background,0,0,W,H);
      });
      Section("survivor",()=>Survivor(card));
      Section("outcome",()=>Outcome(card));
      Section("numbers",()=>Numbers(card));
      Section("items",()=>Items(card));
      Section("timeline",()=>{
        // The timeline and the stats table share one band; the stats appear only when no stage was
        // recorded.
        if(card.stages.Count>0)Timeline(card);else GameStats(card);
      });
      Section("encounters",()=>Encounters(card));
      Section("footer",()=>{
        if(!string.IsNullOrEmpty(card.date))Label(card.date,40,646,200,14,10.5f,TextDim,TextAlignmentOptions.Left);
        if(!string.IsNullOrEmpty(card.seed))Label("SEED "+card.seed,X0,646,400,14,10.5f,TextDim,TextAlignmentOptions.Left);
        if(card.showCredit)Label("RunCard",960,646,200,14,10.5f,TextDim,TextAlignmentOptions.Right,true);
      });
      // Builds layouts and text meshes now, so the canvas is complete before the camera next
      // renders it.
      Canvas.ForceUpdateCanvases();
    }
    // One part of the card failing must never cost the rest of it.
    static void Section(string name,Action draw){
      try{ draw(); }
      catch(Exception e){ Plugin.Log.LogWarning("Card section '"+name+"' failed: "+e); }
    }
    void PickColors(CardData card){
      // Examples: an accent with saturation 0.05 becomes hue 0.61 with saturation 0.25, and
      // saturation 0.9 is pulled down to 0.8. The value always lands in 0.86..0.97, so the accent
      // is always a light color.
      Color.RGBToHSV(card.accent,out var hue,out var sat,out var value);
      // A washed-out accent must not wash out the entire card.
      if(sat<0.12f){ hue=0.61f; sat=0.25f; }else sat=Mathf.Clamp(sat,0.45f,0.8f);
      accent=Color.HSVToRGB(hue,sat,Mathf.Clamp(value,0.86f,0.97f));
      accent.a=1f;
      // Text drawn on an accent fill uses dark Ink when the accent's luma is above 0.35, else the
      // light main text color.
      onAccent=Brightness(accent)>0.35f?Ink:TextMain;
      resultColor=card.win?Win:Lose;
      // Only a color bright enough to read on the dark card may tint the verdict.
      if(card.hasEndingColor&&Brightness(card.endingColor)>0.45f){ resultColor=card.endingColor; resultColor.a=1f; }
    }
    // --- sections ----------------------------------------------------------
    void Survivor(CardData card){
      // The left column runs from x=40 to about 284 and stacks top-down. Each optional block
      // advances y by its own height (title 76, loadout 80, difficulty 60, artifacts 38) only when
      // it is drawn, so absent blocks leave no gap. This box sits 8 units right and down behind
      // the portrait.
      Box(48,48,176,176,Mix(accent,0.27f));
      Portrait(card.portrait,40,40,176,accent,3f,card.survivor);
      Label(card.survivor,40,232,244,42,34f,TextMain,TextAlignmentOptions.Left,true,18f);
      Label(card.player,40,274,244,20,15f,TextDim,TextAlignmentOptions.Left);
      float y=308;
      if(!string.IsNullOrEmpty(card.title)){
        // The badge is the measured title width plus 13 units of padding per side, capped at 244,
        // the column's width.
        float width=Mathf.Min(244f,Measure(card.title,15f,true)+26f);
        Box(40,y,width,30,accent);
        Label(card.title,40,y,width,30,15f,onAccent,TextAlignmentOptions.Center,true,10f);
        Label(card.titleReason,40,y+34,244,18,12f,TextSoft,TextAlignmentOptions.Left,false,9f);
        y+=76;
      }
      if(card.skills.Count>0){
        Label("LOADOUT",40,y,200,14,10.5f,TextDim,TextAlignmentOptions.Left,true);
        // At most five skill icons, on a 48-unit pitch.
        for(int i=0;i<card.skills.Count&&i<5;i++){ float x=40+i*48;
          Box(x,y+20,40,40,Mix(Color.white,0.07f));
          Icon(card.skills[i],x+1,y+21,38,38);
          Frame(x,y+20,40,40,Mix(Color.white,0.24f),1);
        }
        y+=80;
      }
      if(!string.IsNullOrEmpty(card.difficulty)){
        Label("DIFFICULTY",40,y,200,14,10.5f,TextDim,TextAlignmentOptions.Left,true);
        float textX=40;
        if(card.difficultyIcon!=null){ Icon(card.difficultyIcon,38,y+17,34,34); textX=80; }
        // The difficulty's own color tints the name only when its luma exceeds 0.4; otherwise soft
        // text is used.
        Color tint=Brightness(card.difficultyColor)>0.4f?card.difficultyColor:TextSoft;
        tint.a=1f;
        Label(card.difficulty,textX,y+18,280-textX,32,20f,tint,TextAlignmentOptions.Left,true,12f);
        y+=60;
      }
      if(card.artifacts.Count>0){
        // At most eight artifacts, on a 30-unit pitch.
        for(int i=0;i<card.artifacts.Count&&i<8;i++){ float x=40+i*30;
          Box(x,y,26,26,Mix(Color.white,0.06f));
          Icon(card.artifacts[i],x,y,26,26);
        }
        y+=38;
      }
      // Whatever does not fit is dropped whole - a highlight line is never cut in half.
      int fit=Mathf.Min(card.highlights.Count,Mathf.FloorToInt((634f-(y+20))/21f));
      if(fit>0){
        Label("HIGHLIGHTS",40,y,200,14,10.5f,TextDim,TextAlignmentOptions.Left,true);
        for(int i=0;i<fit;i++){
          float ry=y+20+i*21;
          Label(card.highlights[i].Key,40,ry,62,21,15f,accent,TextAlignmentOptions.Left,true,9f);
          Label(card.highlights[i].Value,108,ry,160,21,12.5f,TextSoft,TextAlignmentOptions.Left,false,9f);
        }
      }
    }
    void Outcome(CardData card){
      Label(card.result,X0,28,440,66,56f,resultColor,TextAlignmentOptions.Left,true,30f);
      Label(card.flavor,374,96,470,22,14.5f,TextSoft,TextAlignmentOptions.Left,false,10f,true);
      if(!card.dead)return;
      float right=X1;
      // A 90-unit portrait at 1068 with a 2-unit frame ends exactly at X1 (1068+90+2). The text's
      // right edge moves to 1052 to leave a gap before it.
      if(card.killerPortrait!=null){
        Portrait(card.killerPortrait,1068,38,90,resultColor,2,card.killer);
        right=1052;
      }
      float left=800;
      // The killer texts are right-aligned in the span from x=800 to the right edge.
      if(!string.IsNullOrEmpty(card.killer)){
        Label("KILLED BY",left,44,right-left,14,10.5f,TextDim,TextAlignmentOptions.Right,true);
        Label(card.killer,left,60,right-left,34,24f,TextMain,TextAlignmentOptions.Right,true,13f);
      }
      Label(card.deathPlace,left,98,right-left,18,12.5f,TextSoft,TextAlignmentOptions.Right,false,9f);
    }
    void Numbers(CardData card){
      // The six values sit in six equal slots of MW/6, about 131.3 units each. Captions match the
      // values by index, and the caption is singular only when exactly one stage was cleared.
      var values=new[]{card.time,card.stagesCleared.ToString(),card.level.ToString(),card.kills,card.damage,card.gold};
      var captions=new[]{"TIME",card.stagesCleared==1?"STAGE CLEARED":"STAGES CLEARED","LEVEL","KILLS","DAMAGE","GOLD"};
      Box(X0,146,MW,62,Mix(Color.white,0.05f));
      Box(X0,146,MW,1,Mix(Color.white,0.12f));
      Box(X0,207,MW,1,Mix(Color.white,0.055f));
      const float slot=MW/6f;
      for(int i=0;i<values.Length;i++){
        float x=X0+i*slot;
        Label(values[i],x+4,151,slot-8,34,27f,TextMain,TextAlignmentOptions.Center,true,15f);
        Label(captions[i],x+2,185,slot-4,16,10f,TextDim,TextAlignmentOptions.Center,true,7f);
        // A divider precedes every slot but the first, giving five in all.
        if(i>0)Box(x,158,1,38,Mix(Color.white,0.1f));
      }
    }
    void Items(CardData card){
      Label("ITEMS",X0,224,60,16,12f,TextDim,TextAlignmentOptions.Left,true);
      Label(card.itemTotal.ToString(),422,222,54,20,15f,TextMain,TextAlignmentOptions.Left,true,10f);
      int total=0; foreach(var tier in card.tiers)total+=tier.count;
      if(total>0){
        // The tier bar runs from 476 to X1 with 2-unit gaps. Each segment's share of barW follows
        // its count, with a minimum of 4. That minimum can push the sum past barW, so each segment
        // is cut to the space left before X1, and drawing stops once none is left. For example,
        // counts 300, 1, 1 give 675.5, then 4, then only 0.5.
        float barX=476,barW=X1-barX-2f*(card.tiers.Count-1),cursor=barX;
        foreach(var tier in card.tiers){
          float w=Mathf.Max(4f,barW*tier.count/total);
          w=Mathf.Min(w,X1-cursor);
          if(w<=0)break;
          Box(cursor,229,w,6,tier.color);
          cursor+=w+2f;
        }
      }
      int count=card.items.Count;
      // An empty inventory gets a placeholder panel instead of a grid.
      if(count==0){
        Box(X0,250,MW,64,Mix(Color.white,0.04f));
        Label("No items",X0,250,MW,64,16f,TextDim,TextAlignmentOptions.Center);
        return;
      }
      int slot=22,gap=4,cols=1,rows=1;
      // Tries slot sizes from 64 down to 22 and keeps the first grid that holds every item in the
      // MW x 172 area starting at y=250. The gap is 8 at slot 48 and up, 6 at slot 34 and up, else
      // 4. Columns count how many slots plus gaps fit: slot 64 gives 11 x 2 = 22 items. If even
      // slot 22 (30 x 6 = 180) is too small, the loop ends on it and only the first 180 items are
      // drawn.
      for(int candidateSlot=64;candidateSlot>=22;candidateSlot--){
        int candidateGap=candidateSlot>=48?8:candidateSlot>=34?6:4;
        slot=candidateSlot;
        gap=candidateGap;
        cols=Mathf.Max(1,(MW+candidateGap)/(candidateSlot+candidateGap));
        rows=Mathf.Max(1,(172+candidateGap)/(candidateSlot+candidateGap));
        if(count<=cols*rows)break;
      }
      int shown=Mathf.Min(count,cols*rows);
      // The badge font is 24% of the slot, kept within 9..16, so slot 64 gives 15.36.
      float countSize=Mathf.Clamp(slot*0.24f,9f,16f);
      for(int i=0;i<shown;i++){
        var item=card.items[i];
        int x=X0+(i%cols)*(slot+gap),y=250+(i/cols)*(slot+gap);
        // Without a background picture, the tile is a border-colored square with a dark inner
        // square. The border is 2 units thick for slots of 44 and up, else 1.
        if(item.background!=null)Picture(item.background,x,y,slot,slot);else{
          int line=slot>=44?2:1;
          Box(x,y,slot,slot,item.border); Box(x+line,y+line,slot-2*line,slot-2*line,TileBg);
        }
        if(item.icon!=null){
          // The inset is slot/16 but at least 1, so a 64 slot leaves 4 units on each side.
          int inset=Mathf.Max(1,slot/16);
          Icon(item.icon,x+inset,y+inset,slot-2*inset,slot-2*inset);
        }
        if(item.count>1){
          string text="x"+item.count;
          // The badge width uses the same 0.62-per-character estimate as Measure's fallback. The
          // badge sits in the tile's bottom-right corner.
          float badgeW=text.Length*countSize*0.62f+6f,badgeH=countSize+5f;
          Box(x+slot-badgeW,y+slot-badgeH,badgeW,badgeH,Mix(Color.black,0.72f));
          Label(text,x+slot-badgeW,y+slot-badgeH,badgeW-3,badgeH,countSize,TextMain,TextAlignmentOptions.Right,true);
        }
      }
    }
    void Timeline(CardData card){
      Label("TIMELINE",X0,440,120,16,12f,TextDim,TextAlignmentOptions.Left,true);
      // A long run shows only its last 40 stages.
      var trophies=new List<string>();
      // Trophies carry inline color tags; the label below turns rich text on only for this line.
      if(card.multikill>=2)trophies.Add("<color=#"+ColorUtility.ToHtmlStringRGB(TextMain)+">x"+card.multikill+" MULTIKILL</color>");
      if(!string.IsNullOrEmpty(card.peakDifficulty)){
        Color tint=Brightness(card.peakColor)>0.35f?card.peakColor:TextMain;
        trophies.Add("PEAK <color=#"+ColorUtility.ToHtmlStringRGB(tint)+">"+card.peakDifficulty+"</color>");
      }
      if(trophies.Count>0)Label(string.Join("   ·   ",trophies.ToArray()),502,440,658,16,12f,TextDim,TextAlignmentOptions.Right,true,8f,false,true);
      const float barY=464,barH=28;
      // first is where the shown window of stages begins, so count is at most 40.
      int first=Mathf.Max(0,card.stages.Count-40),count=card.stages.Count-first;
      float total=0f;
      // Negative durations add nothing to the total.
      for(int i=0;i<count;i++)total+=Mathf.Max(0f,card.stages[first+i].seconds);
      if(count==0||total<=0)return; // no stage was ever measured
      // This is the width left after the 3-unit gaps between count bars.
      float width=X1-X0-3f*(count-1);
      var widths=new float[count];
      float measured=0f;
      for(int i=0;i<count;i++){
        widths[i]=Mathf.Max(14f,width*card.stages[first+i].seconds/total);
        measured+=widths[i];
      }
      Color alternate=new Color(accent.r*0.72f,accent.g*0.72f,accent.b*0.72f,1f);
      float cursor=X0;
      for(int i=0;i<count;i++){
        var stage=card.stages[first+i];
        float w=widths[i]*width/measured;
        Box(cursor,barY,w,barH,i%2==0?accent:alternate);
        // Labels use the true stage number, so in a 45-stage run the first bar shown reads 6.
        if(w>=18)Label((first+i+1).ToString(),cursor,barY,w,barH,14f,onAccent,TextAlignmentOptions.Center,true,8f);
        string time=CardData.FormatTime(stage.seconds);
        // Detail depends on bar width: from 84 up, the name, the time and items gained; from 34,
        // the time only; below 18, not even the number.
        if(w>=84){
          Label(CardData.Clean(stage.name),cursor,497,w-6,15,11.5f,TextSoft,TextAlignmentOptions.Left);
          float timeW=Measure(time,12f,true)+8f;
          Label(time,cursor,513,timeW,15,12f,TextMain,TextAlignmentOptions.Left,true);
          if(stage.itemsGained>0){
            string gained="+"+stage.itemsGained+(stage.itemsGained==1?" item":" items");
            Label(gained,cursor+timeW,513,w-timeW-4f,15,11f,TextDim,TextAlignmentOptions.Left);
          }
        }
        else if(w>=34)Label(time,cursor,497,w,15,11.5f,TextMain,TextAlignmentOptions.Left,true,8f);
        cursor+=w+3f;
      }
      if(card.dead)Box(1156,461,4,34,resultColor); // the run ended here
    }
    // Without a timeline the in-game stats take the same band.
    // Two columns of stat rows with a divider between them.
    void GameStats(CardData card){
      Label("STATS",X0,440,120,16,12f,TextDim,TextAlignmentOptions.Left,true);
      // At most 8 stats. half rounds the row count up, so 5 stats put rows 0-2 on the left and
      // rows 3-4 on the right.
      int rows=Mathf.Min(card.gameStats.Count,8);
      if(rows==0)return;
      int half=(rows+1)/2;
      float colW=374;
      for(int i=0;i<rows;i++){
        // The right column starts colW+40 further right. The divider at X0+colW+20 sits in the
        // middle of that 40-unit gap.
        float x=X0+(i/half)*(colW+40);
        float y=464+(i%half)*19;
        Label(card.gameStats[i].Key,x,y,colW-90,19,13f,TextSoft,TextAlignmentOptions.Left);
        Label(card.gameStats[i].Value,x+colW-90,y,90,19,14f,TextMain,TextAlignmentOptions.Right,true,9f);
      }
      Box(X0+colW+20,466,1,half*19-4,Mix(Color.white,0.1f));
    }
    void Encounters(CardData card){
      // Up to four kill portraits on a 56-unit pitch end before the middle block at 626.
      EnemyRow("YOU KILLED",card.topKills,4,X0,546,Mix(Color.white,0.28f));
      const float box=168;
      float leftX=626;
      // The middle block shows up to three nemeses, or the most-stacked items when there are none.
      if(card.nemeses.Count>0)EnemyRow("HURT YOU MOST",card.nemeses,3,leftX,546,Mix(resultColor,0.6f));
      else StackRow(card.topStacks,leftX,546);
      // The right block starts at 626+168+30=824 and runs to X1, 336 units wide.
      float x=leftX+box+30,width=X1-x;
      if(card.squad.Count>1){
        Label("SQUAD  ·  DAMAGE",x,546,240,14,10.5f,TextDim,TextAlignmentOptions.Left,true);
        // best starts at 1, so an all-zero squad divides by 1 rather than 0. Bars are relative to
        // the top damage, computed in double, and are never shorter than 2.
        ulong best=1; foreach(var player in card.squad)best=Math.Max(best,player.damage);
        float barX=x+100,barW=width-100-52;
        // At most four players are shown; the local player gets bold main text and an accent bar.
        for(int i=0;i<card.squad.Count&&i<4;i++){
          var player=card.squad[i];
          float y=566+i*17;
          Label(player.name,x,y,96,16,12f,player.self?TextMain:TextSoft,TextAlignmentOptions.Left,player.self);
          Box(barX,y+5,barW,6,Mix(Color.white,0.09f));
          Box(barX,y+5,Mathf.Max(2f,barW*(float)(player.damage/(double)best)),6,player.self?accent:Mix(Color.white,0.47f));
          Label(CardData.Compact(player.damage),x+width-50,y,50,16,12f,player.self?TextMain:TextSoft,TextAlignmentOptions.Right,true,8f);
        }
      }else if(card.numbers.Count>0){
        Label("NUMBERS",x,546,200,14,10.5f,TextDim,TextAlignmentOptions.Left,true);
        float colW=(width-24)/2;
        // At most six numbers: i/3 picks the column and i%3 the row.
        for(int i=0;i<card.numbers.Count&&i<6;i++){
          float columnX=x+(i/3)*(colW+24),rowY=567+(i%3)*21;
          Label(card.numbers[i].Key,columnX,rowY,colW-56,18,12.5f,TextSoft,TextAlignmentOptions.Left,false,9f);
          Label(card.numbers[i].Value,columnX+colW-56,rowY,56,18,13.5f,TextMain,TextAlignmentOptions.Right,true,9f);
        }
        Box(x+colW+12,569,1,58,Mix(Color.white,0.1f));
      }
    }
    /// <summary>
    /// Draws nothing for an empty list. The value label is 56 wide and shifted 6 units left so it
    /// centers under the 44-unit portrait.
    /// </summary>
    void EnemyRow(string title,List<CardEnemy> enemies,int max,float x,float top,Color border){
      if(enemies.Count==0)return;
      Label(title,x,top,200,14,10.5f,TextDim,TextAlignmentOptions.Left,true);
      for(int i=0;i<enemies.Count&&i<max;i++){
        float enemyX=x+1+i*56;
        Portrait(enemies[i].portrait,enemyX,top+21,44,border,1,enemies[i].name);
        Label(CardData.Compact(enemies[i].value),enemyX-6,top+68,56,16,12f,TextMain,TextAlignmentOptions.Center,true,8f);
      }
    }
    void StackRow(List<CardItem> stacks,float x,float top){
      if(stacks.Count==0)return;
      Label("MOST STACKED",x,top,200,14,10.5f,TextDim,TextAlignmentOptions.Left,true);
      for(int i=0;i<stacks.Count&&i<3;i++){
        float iconX=x+1+i*56;
        if(stacks[i].background!=null)Picture(stacks[i].background,iconX,top+21,44,44);
        else{ Box(iconX,top+21,44,44,TileBg); Frame(iconX,top+21,44,44,stacks[i].border,1); }
        Icon(stacks[i].icon,iconX+2,top+23,40,40);
        Label("x"+stacks[i].count,iconX-6,top+68,56,16,12f,TextMain,TextAlignmentOptions.Center,true,8f);
      }
    }
    /// <summary>
    /// Copies what the camera last rendered into target. ReadPixels reads from the active
    /// RenderTexture, so target is made active for the copy, and the previous one is restored in
    /// finally even on failure. The caller owns the returned texture; on failure it is destroyed
    /// before rethrowing. pixels holds the same alpha-corrected data as the returned texture.
    /// </summary>
    public Texture2D Capture(out Color32[] pixels){
      var previous=RenderTexture.active;
      var result=new Texture2D(width,height,TextureFormat.RGBA32,false);
      try{
        RenderTexture.active=target;
        result.ReadPixels(new Rect(0,0,width,height),0,0);
        result.Apply();
        // The card is meant to be opaque: force alpha to full on every pixel.
        pixels=result.GetPixels32();
        for(int i=0;i<pixels.Length;i++)pixels[i].a=255;
        result.SetPixels32(pixels);
        result.Apply();
        return result;
      }catch{
        UnityEngine.Object.Destroy(result);
        throw;
      }finally{ RenderTexture.active=previous; }
    }
    /// <summary>
    /// Each field is nulled after release, so a second call does nothing. Fields still null after a
    /// failed Create are simply skipped. The render target is released before it is destroyed.
    /// </summary>
    public void Dispose(){
      if(root!=null){ UnityEngine.Object.Destroy(root); root=null; }
      if(background!=null){ UnityEngine.Object.Destroy(background); background=null; }
      if(target!=null){ target.Release(); UnityEngine.Object.Destroy(target); target=null; }
    }
    // --- primitives (top-left coordinates, W x H card) ---------------------
    RectTransform Node(string name,float x,float y,float w,float h){
      var obj=new GameObject(name,typeof(RectTransform));
      obj.layer=UiLayer;
      var rect=(RectTransform)obj.transform;
      rect.SetParent(canvasRect,false);
      rect.pivot=rect.anchorMin=rect.anchorMax=new Vector2(0,1);
      rect.anchoredPosition=new Vector2(x,-y);
      rect.sizeDelta=new Vector2(w,h);
      return rect;
    }
    void Box(float x,float y,float w,float h,Color color){
      // A zero or negative size draws nothing, which lets callers pass computed widths without
      // checks.
      if(w<=0||h<=0)return;
      var image=Node("Box",x,y,w,h).gameObject.AddComponent<Image>();
      image.color=color;
      image.raycastTarget=false;
    }
    void Frame(float x,float y,float w,float h,Color color,float t){
      // Four strips of thickness t lie inside the rectangle. The top and bottom run full width and
      // the sides fill between them, so the corners never overlap.
      Box(x,y,w,t,color); Box(x,y+h-t,w,t,color);
      Box(x,y+t,t,h-2*t,color); Box(x+w-t,y+t,t,h-2*t,color);
    }
    void Portrait(Texture texture,float x,float y,float size,Color border,float t,string fallbackName){
      Box(x,y,size,size,new Color(0.04f,0.06f,0.1f,0.85f));
      if(texture!=null)Picture(texture,x,y,size,size);
      else if(!string.IsNullOrEmpty(fallbackName))Label(fallbackName,x+3,y,size-6,size,Mathf.Max(9f,size*0.2f),TextSoft,TextAlignmentOptions.Center,false,7f);
      Frame(x-t,y-t,size+2*t,size+2*t,border,t);
    }
    void Picture(Texture texture,float x,float y,float w,float h){
      var image=Node("Picture",x,y,w,h).gameObject.AddComponent<RawImage>();
      image.texture=texture;
      image.raycastTarget=false;
    }
    void Icon(Sprite sprite,float x,float y,float w,float h){
      if(sprite==null)return;
      var image=Node("Icon",x,y,w,h).gameObject.AddComponent<Image>();
      image.sprite=sprite;
      image.preserveAspect=true;
      image.raycastTarget=false;
    }
    TextMeshProUGUI Label(string text,float x,float y,float w,float h,float size,Color color,TextAlignmentOptions align,bool bold=false,float shrinkTo=0,bool italic=false,bool rich=false){
      // Empty text or a non-positive width creates nothing and returns null; Measure checks for
      // that.
      if(string.IsNullOrEmpty(text)||w<=0)return null;
      var tmp=Node("Text",x,y,w,h).gameObject.AddComponent<TextMeshProUGUI>();
      if(font!=null)tmp.font=font;
      tmp.richText=rich;
      tmp.fontSize=size;
      // With shrinkTo set, TextMeshPro auto-sizes between shrinkTo and size to fit the box.
      if(shrinkTo>0){ tmp.enableAutoSizing=true; tmp.fontSizeMax=size; tmp.fontSizeMin=shrinkTo; }
      var style=bold?FontStyles.Bold:FontStyles.Normal;
      if(italic)style|=FontStyles.Italic;
      tmp.fontStyle=style;
      tmp.color=color;
      tmp.alignment=align;
      // Text stays on one line and ends in an ellipsis when it overflows.
      tmp.enableWordWrapping=false;
      tmp.overflowMode=TextOverflowModes.Ellipsis;
      tmp.raycastTarget=false;
      tmp.text=text;
      return tmp;
    }
    float Measure(string text,float size,bool bold){
      // The fallback estimate is 0.62 of the size per character, so 10 characters at size 15 give
      // 93. The probe is invisible, 2000 wide, and destroyed at once so it never reaches the card.
      // A measured width outside 1..2000 falls back to the estimate.
      float estimate=text.Length*size*0.62f;
      try{
        var probe=Label(text,0,0,2000,40,size,Color.clear,TextAlignmentOptions.Left,bold);
        if(probe==null)return estimate;
        float preferred=probe.GetPreferredValues(text).x;
        UnityEngine.Object.DestroyImmediate(probe.gameObject);
        return preferred>1f&&preferred<2000f?preferred:estimate;
      }catch(Exception){ return estimate; }
    }
    static Color Mix(Color color,float alpha){
      float luma=Brightness(color);
      // Picks an alpha so that this color over a 0.08 reference brightness looks like an
      // alpha-weighted brightness blend after gamma 2.2. Mix(white, 0.1) gives a blend of 0.172
      // and an alpha of about 0.017, while Mix(black, 0.72) gives about 0.94. When the color's
      // luma is near 0.08 the denominator is tiny and the input alpha is kept.
      float blend=alpha*luma+(1-alpha)*0.08f;
      const float gamma=2.2f;
      float denominator=Mathf.Pow(luma,gamma)-Mathf.Pow(0.08f,gamma);
      if(Mathf.Abs(denominator)>1e-4f)
        alpha=Mathf.Clamp01((Mathf.Pow(blend,gamma)-Mathf.Pow(0.08f,gamma))/denominator);
      color.a=alpha;
      return color;
    }
    /// <summary>
    /// Rec. 601 luma weights, giving 0..1 for colors in range.
    /// </summary>
    static float Brightness(Color c){ return 0.299f*c.r+0.587f*c.g+0.114f*c.b; }
    /// <summary>
    /// Unpacks 0xRRGGBB into a fully opaque color.
    /// </summary>
    static Color Hex(int rgb){ return new Color32((byte)((rgb>>16)&0xFF),(byte)((rgb>>8)&0xFF),(byte)(rgb&0xFF),255); }
  }
}
