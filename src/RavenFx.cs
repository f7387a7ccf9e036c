using System.Reflection;
using UnityEngine;

namespace ValheimRogue {
  // Ворон-компаньон. Сидит на плече игрока. Когда игрок бежит, ворон летит следом
  // с запасом и время от времени делает вираж. Когда игрок замирает, ворон делает
  // круг и садится обратно на плечо.
  // Если игрок заходит под крышу, ворон улетает прочь. Когда игрок снова выходит
  // наружу, ворон прилетает издалека.
  // Модель — ворон из Valheim. У неё два вложенных объекта, летящий и сидящий, и
  // показан всегда только один из них: это и есть «посадка».
  public static class RavenFx {
    enum State { Perched, Follow, Circle, Maneuver, Leaving, Away, Returning }

    const string PrefabName = "Crow"; // сам ворон Valheim
    // масштаб модели ворона (и в полёте, и на плече)
    const float Size = 0.7f;
    // ворон сидит на левом плече игрока
    const float ShoulderUp = 1.4f; // на сколько выше ступни сидит;
    const float ShoulderSide = 0.2f; // на сколько левее центра
    static Vector3 Shoulder(Player lp) {
      var t=lp.transform;
      return t.position + Vector3.up * ShoulderUp - t.right * ShoulderSide;
    }

    static GameObject _go;     // ворон
    static GameObject _flying; // его модели (прячутся, когда сидит)
    static GameObject _landed;
    static State _st = State.Perched;
    static Vector3 _pos;       // где ворон сейчас
    static Vector3 _lastPlayer;// где был игрок в прошлый кадр
    static float _stillTime;   // как долго игрок стоит (сидеть — через стоячку)
    static float _circleT;     // ход облёта (от 0 до 1)
    static float _circleAng;   // в какую сторону от игрока ворон был, когда игрок замер
    static float _circleH;
    static float _circleR;
    static bool _failed;       // в этом мире ворона не нашли
    static bool _logged;       // опись объектов — одной строкой
    // Следит за игроком с запасом, время от времени делает вираж и снова садится
    // на плечо. Не ходит — летает.
    static Vector3 _base;       // точка вокруг игрока с запасом (по ней гоняют виражи)
    static Vector3 _leaveDir;   // куда ворон улетает, когда игрок уходит в здание
    static float _followTime;   // сколько ворон следит за игроком в этой посадке
    static float _nextMan;      // через сколько секунд — следующий вираж
    static float _manT, _manDur;
    static float _leaveT;
    static int _man;            // 0 — полтора круга над игроком, 1 — петля сбоку
    static bool _wasInside;

    /// <summary>
    /// Skips the root itself and returns the first match. A null or empty name returns null.
    /// </summary>
    static GameObject FindByName(Transform root, string name) {
      if(string.IsNullOrEmpty(name)) return null;
      foreach(var x in root.GetComponentsInChildren<Transform>(true))
        if(x!=root && x.name==name) return x.gameObject;
      return null;
    }

    // Создать ворона из Crow и взять у него его собственные модели, летящую и
    // сидящую, из полей RandomFlyingBird (m_flyingObject, m_landedObject); если поля
    // не найдены (в другой версии игры) — берём объекты, в чьём имени есть «fly» и
    // «land». А потом показываем только одну из двух.
    static void Create(Player lp) {
      var prefab = ZNetScene.instance!=null ? ZNetScene.instance.GetPrefab(PrefabName) : null;
      if(prefab==null) { _failed=true; Debug.LogWarning("ValheimRogue: ворон не найден: "+PrefabName); return; }
      string flyingName=null, landedName=null;
      {
        var rfb=prefab.GetComponent("RandomFlyingBird");
        if(rfb!=null) {
          var birdType=rfb.GetType();
          var flyingField=birdType.GetField("m_flyingObject"); var landedField=birdType.GetField("m_landedObject");
          var flyingObject=flyingField!=null ? flyingField.GetValue(rfb) as GameObject : null;
          var landedObject=landedField!=null ? landedField.GetValue(rfb) as GameObject : null;
          if(flyingObject!=null) flyingName=flyingObject.name;
          if(landedObject!=null) landedName=landedObject.name;
        }
      }
      _go = VisualFx.CloneKeepVisual(PrefabName);
      if(_go==null) { _failed=true; return; }
      _flying = FindByName(_go.transform, flyingName);
      _landed = FindByName(_go.transform, landedName);
      if(_flying==null || _landed==null) {
        // Fallback takes the first child whose lowercase name contains "fly" or "land". If none is
        // found, SetPose leaves that one alone.
        foreach(var x in _go.GetComponentsInChildren<Transform>(true)) {
          var n=x.name.ToLowerInvariant();
          if(_flying==null && n.Contains("fly")) _flying=x.gameObject;
          if(_landed==null && n.Contains("land")) _landed=x.gameObject;
        }
      }
      if(!_logged) {
        _logged=true;
        string s=""; foreach(var t in _go.GetComponentsInChildren<Transform>(true)) s+=t.name+"; ";
        Debug.Log("ValheimRogue: ворон: объекты: "+s+"| летит="+(_flying!=null?_flying.name:"нет")+", сидит="+(_landed!=null?_landed.name:"нет"));
      }
      _go.transform.localScale = Vector3.one * Size;
      _st = State.Perched;
      _pos = Shoulder(lp);
      _lastPlayer = lp.transform.position;
      _stillTime = 0f;
      _wasInside = false;
      SetPose(true);
    }
    // Кто из двух рисунков сейчас показан: сидящий — или летящий.
    static void SetPose(bool perched) {
      if(_flying!=null) _flying.SetActive(!perched);
      if(_landed!=null) _landed.SetActive(perched);
    }

    // Куда летит ворон за игроком: с запасом, чуть в стороне и чуть выше.
    static Vector3 FollowTarget(Player lp, Vector3 moveDir) {
      var t=lp.transform;
      return t.position - moveDir*2.2f - t.right*1.1f + Vector3.up*(2.3f+Mathf.Sin(Time.time*3f)*0.25f);
    }
    static void StepToward(ref Vector3 p, Vector3 target, float speed, float dt) {
      var d=target-p; var step=speed*dt;
      // Never overshoots: if the step is longer than the remaining distance, it lands on the
      // target.
      p += d.magnitude<=step ? d : d.normalized*step;
    }

    // начать следить за игроком (отсюда любое состояние)
    static void BeginFollow() {
      _st = State.Follow;
      _followTime = 0f;
      _nextMan = Random.Range(9f, 15f);
      SetPose(false);
    }
    // начать круг над замершим игроком
    static void BeginCircle(Vector3 pp) {
      _st = State.Circle;
      _circleT = 0f;
      var from = _pos-pp;
      _circleAng = Mathf.Atan2(from.z, from.x);
      // Radius is kept between 1.5 and 3 m and height at no less than 1.8 m, whatever distance the
      // raven was at when the player stopped.
      _circleR = Mathf.Clamp(new Vector2(from.x, from.z).magnitude, 1.5f, 3f);
      _circleH = Mathf.Max(from.y, 1.8f);
      SetPose(false);
    }
    // смещение ворона от точки запаса на доле p виража:
    // 0 — полтора круга над головой, 1 — петля сбоку.
    static Vector3 ManeuverOffset(float p, Vector3 fwd, Vector3 left) {
      if(_man==0) {
        var env=Mathf.Sin(p*Mathf.PI);
        var a=p*Mathf.PI*2f*1.5f;
        // env = sin(p·π) is 0 at p=0 and p=1, so the loop starts and ends exactly at _base with no
        // jump; a = 3πp gives one and a half turns, and Cos(a)-1 starts the x offset at 0.
        return new Vector3((Mathf.Cos(a)-1f), 0f, Mathf.Sin(a))*(2.2f*env) + Vector3.up*(5f*env);
      }
      var a2=p*Mathf.PI*2f;
      // At p=0 and p=1 every term is 0, so the side loop also starts and ends at _base.
      return fwd*(4f*Mathf.Sin(a2)) + left*(4f*(1f-Mathf.Cos(a2))) + Vector3.up*(1.2f*Mathf.Sin(p*Mathf.PI));
    }

    public static void Tick(Player lp) {
      // Turning the effect off also clears _failed, so turning it on again retries Create.
      if(lp==null || !Fx.Active(Fx.RavenId)) { if(_go!=null) Clear(); _failed=false; return; }
      if(_failed) return;
      if(_go==null) { Create(lp); if(_go==null) return; } // ворон не нашёлся в этом мире — больше не пробуем
      // Kept above zero because spd divides by dt, and deltaTime can be zero on a stalled frame.
      float dt=Mathf.Max(Time.deltaTime, 0.0001f);
      var pp=lp.transform.position;
      // Height is dropped so jumping or falling doesn't count as running.
      var mv=pp-_lastPlayer; mv.y=0f;
      float spd=mv.magnitude/dt;
      var moveDir=spd>0.3f ? mv.normalized : lp.transform.forward; // идёт/бежит — за ним
      _lastPlayer=pp;
      bool running=spd>0.8f;
      _stillTime = running ? 0f : _stillTime+dt;
      // Needs 0.4 s without running, so a short pause doesn't trigger a circle.
      bool focusStill = !running && _stillTime>0.4f; // стоит — быстрый вираж и сразу на плечо

      var prevPos=_pos; // для разворота: по нему понимаем, в какую сторону летит ворон

      // Игрок уходит в здание — ворон улетает прочь. Снаружи — возвращается и
      // снова начинает за ним летать.
      bool inside = BatFx.IsInside(lp);
      // Only a change of inside/outside acts. Going inside while already Leaving or Away does
      // nothing, and coming out returns the raven only from those two states.
      if(inside!=_wasInside) {
        _wasInside=inside;
        if(inside && _st!=State.Away && _st!=State.Leaving) {
          var a=Random.value*Mathf.PI*2f;
          _leaveDir=new Vector3(Mathf.Cos(a),0f,Mathf.Sin(a));
          _leaveT=0f;
          _st=State.Leaving;
          SetPose(false);
        } else if(!inside && (_st==State.Away || _st==State.Leaving)) {
          var a=Random.value*Mathf.PI*2f;
          _pos = pp + new Vector3(Mathf.Cos(a),0f,Mathf.Sin(a))*28f + Vector3.up*12f;
          // Reset together with _pos so the heading code below doesn't treat the 28 m jump as
          // flight and turn the raven toward it.
          prevPos=_pos; // скачок на новое место — не считать его полётом
          _go.SetActive(true);
          SetPose(false);
          _st=State.Returning;
        }
      }

      switch(_st) {
        case State.Perched: // сидит на плече, не шевелится
          _pos = Shoulder(lp);
          if(running) BeginFollow(); // игрок побежал — ворон следит с запасом
          break;
        case State.Follow: { // следит за игроком с запасом
          StepToward(ref _pos, FollowTarget(lp, moveDir), Mathf.Max(7f, spd*1.4f), dt);
          // _base follows _pos so a maneuver starts from where following left off.
          _base=_pos;
          _followTime+=dt;
          if(focusStill) BeginCircle(pp);
          else if(_followTime>=_nextMan) {
            _st=State.Maneuver;
            // The int overload excludes the maximum, so _man is 0 or 1.
            _man=Random.Range(0,2);
            _manT=0f;
            _manDur=_man==0 ? 4.5f : 5f;
          }
          break;
        }
        case State.Maneuver: { // вираж над игроком/сбоку, бег не прерывает
          if(focusStill) { BeginCircle(pp); break; }
          // _base keeps chasing the follow target, so the maneuver travels along with a running
          // player.
          StepToward(ref _base, FollowTarget(lp, moveDir), Mathf.Max(7f, spd*1.4f), dt);
          _manT+=dt;
          var p=Mathf.Clamp01(_manT/_manDur);
          _pos = _base + ManeuverOffset(p, moveDir, -lp.transform.right);
          if(_manT>=_manDur) { _pos=_base; BeginFollow(); }
          break;
        }
        case State.Circle: { // замер — вираж над тем, где он был, и обратно на плечо
          if(running) { BeginFollow(); break; }
          // A full circle lasts 2.2 s.
          _circleT += dt/2.2f;
          var p=Mathf.Clamp01(_circleT);
          var ang=_circleAng+p*Mathf.PI*2f;
          // The dive starts only after 55% of the circle and eases in; at p=1 dive is 1, so r is
          // 0, h is ShoulderUp and the position lands on the shoulder.
          var dive=Mathf.SmoothStep(0f,1f,Mathf.InverseLerp(0.55f,1f,p));
          var r=Mathf.Lerp(_circleR, 0f, dive);
          var h=Mathf.Lerp(_circleH, ShoulderUp, dive);
          var sh=Shoulder(lp);
          _pos = Vector3.Lerp(pp+new Vector3(Mathf.Cos(ang)*r, h, Mathf.Sin(ang)*r), sh, dive);
          if(_circleT>=1f) { _st=State.Perched; SetPose(true); _pos=sh; }
          break;
        }
        case State.Leaving: // всё ещё виден, набирает высоту и летит прочь
          _leaveT+=dt;
          _pos += (_leaveDir*9f + Vector3.up*4f)*dt;
          // At 9 m/s out and 4 m/s up for 2.2 s, it is about 20 m away and 9 m higher when hidden.
          if(_leaveT>=2.2f) { _st=State.Away; _go.SetActive(false); }
          break;
        case State.Away:
          // Skips the transform update below while the raven is hidden.
          return;
        case State.Returning: { // улетел, пока игрок был в здании — прилетает к плечу или следом
          var target = focusStill ? Shoulder(lp) : FollowTarget(lp, moveDir);
          StepToward(ref _pos, target, Mathf.Max(12f, spd*1.5f), dt);
          var d=target-_pos;
          // 0.25 is the squared distance, so the raven arrives within 0.5 m.
          if(d.sqrMagnitude<0.25f) {
            if(focusStill) { _st=State.Perched; SetPose(true); }
            else BeginFollow();
          }
          break;
        }
      }

      _go.transform.position = _pos;
      if(_st==State.Perched) _go.transform.rotation = Quaternion.LookRotation(lp.transform.forward, Vector3.up);
      else {
        // Halving the vertical part keeps the raven from pitching steeply.
        var d=_pos-prevPos; d.y*=0.5f; // не пикирует
        // Tiny moves are skipped because LookRotation of a near-zero vector has no direction;
        // Slerp at 8·dt smooths the turn.
        if(d.sqrMagnitude>1e-5f) _go.transform.rotation = Quaternion.Slerp(_go.transform.rotation, Quaternion.LookRotation(d.normalized, Vector3.up), 8f*dt);
      }
    }

    public static void Clear() {
      if(_go!=null) Object.Destroy(_go);
      _go=null; _flying=null; _landed=null; _wasInside=false;
    }
  }
}
