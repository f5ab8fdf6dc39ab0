#!/usr/bin/env python3
"""生成测试地图包 test.w3x / renamed.w3x（脚本与触发器文件改了名）：512 字节 HM3W 头 + MPQ v0。
MPQ 写法自成一套（加密表、哈希、zlib 均在此实现），不依赖程序里的 C# 读取器。
用法：python3 make_map.py（输出到本脚本所在目录）。
test.w3x 里 war3map.j 紧跟 MPQ 头（偏移 512+32），测试按这个位置改坏数据。"""
import os, struct, zlib

M = 0xFFFFFFFF
SHIFT = 1                     # 扇区 = 512 << 1 = 1024 字节，脚本跨好几个扇区
SECTOR = 512 << SHIFT


def crypt_table():
    t, seed = [0] * 0x500, 0x00100001
    for i in range(0x100):
        for k in range(5):
            seed = (seed * 125 + 3) % 0x2AAAAB
            hi = (seed & 0xFFFF) << 16
            seed = (seed * 125 + 3) % 0x2AAAAB
            t[i + k * 0x100] = hi | (seed & 0xFFFF)
    return t


CT = crypt_table()


def h(name, kind):
    s1, s2 = 0x7FED7FED, 0xEEEEEEEE
    for c in name.replace('/', '\\').upper().encode():
        s1 = (CT[kind * 0x100 + c] ^ (s1 + s2)) & M
        s2 = (c + s1 + s2 + (s2 << 5) + 3) & M
    return s1


def encrypt(data, key):
    out, s2 = bytearray(data), 0xEEEEEEEE
    for i in range(len(data) // 4):
        s2 = (s2 + CT[0x400 + (key & 0xFF)]) & M
        v = struct.unpack_from('<I', data, i * 4)[0]
        struct.pack_into('<I', out, i * 4, v ^ ((key + s2) & M))
        key = ((((~key) << 0x15) + 0x11111111) & M) | (key >> 0x0B)
        s2 = (v + s2 + (s2 << 5) + 3) & M
    return bytes(out)


def sectored(data, key):
    """分扇区 zlib：扇区偏移表 + 各扇区；压不小的扇区存原样。key 为 None = 不加密"""
    chunks = [data[i:i + SECTOR] for i in range(0, len(data), SECTOR)]
    secs, offs = [], [(len(chunks) + 1) * 4]
    for i, c in enumerate(chunks):
        z = b'\x02' + zlib.compress(c, 9)
        s = z if len(z) < len(c) else c
        secs.append(s if key is None else encrypt(s, (key + i) & M))
        offs.append(offs[-1] + len(s))
    assert any(len(s) < len(c) for s, c in zip(secs, chunks)), 'no sector compressed'
    tbl = struct.pack('<%dI' % len(offs), *offs)
    return (tbl if key is None else encrypt(tbl, (key - 1) & M)) + b''.join(secs)


def build(path, files):
    """files: (名字, 数据, 方式)；方式 plain / zip（分扇区）/ zipenc（分扇区 + 加密 + FIX_KEY）/ single（单块 zlib）"""
    body, blocks = bytearray(32), []
    for name, data, kind in files:
        pos, fl = len(body), 0x80000000
        if kind == 'plain':
            st = data
        elif kind == 'single':
            fl |= 0x1000200
            st = b'\x02' + zlib.compress(data, 9)
            assert len(st) < len(data)
        else:
            fl |= 0x200
            key = None
            if kind == 'zipenc':
                fl |= 0x30000
                key = ((h(name.split('\\')[-1], 3) + pos) & M) ^ len(data)
            st = sectored(data, key)
        body += st
        blocks.append(struct.pack('<4I', pos, len(st), len(data), fl))
    n = 16
    ht = [struct.pack('<IIHHI', M, M, 0xFFFF, 0xFFFF, M)] * n
    for bi, (name, _, _) in enumerate(files):
        i = h(name, 0) % n
        while ht[i][12:] != b'\xff' * 4:
            i = (i + 1) % n
        ht[i] = struct.pack('<IIHHI', h(name, 1), h(name, 2), 0, 0, bi)
    hpos = len(body)
    body += encrypt(b''.join(ht), h('(hash table)', 3))
    bpos = len(body)
    body += encrypt(b''.join(blocks), h('(block table)', 3))
    body[:32] = b'MPQ\x1a' + struct.pack('<IIHHIIII', 32, len(body), 0, SHIFT, hpos, bpos, n, len(files))
    head = (b'HM3W\0\0\0\0Test Map\0' + struct.pack('<II', 0, 1)).ljust(512, b'\0')
    with open(path, 'wb') as f:
        f.write(head + body)


def trig(name, cond, acts, event='call TriggerRegisterAnyUnitEventBJ( gg_trg_%s, EVENT_PLAYER_UNIT_SPELL_EFFECT )'):
    s = '//' + '=' * 75 + '\n// Trigger: %s\n//' % name + '=' * 75 + '\n'
    if cond:
        s += ('function Trig_%s_Conditions takes nothing returns boolean\n    if ( not ( GetSpellAbilityId() == \'%s\' ) ) then\n'
              '        return false\n    endif\n    return true\nendfunction\n\n') % (name, cond)
    s += 'function Trig_%s_Actions takes nothing returns nothing\n' % name + ''.join('    %s\n' % a for a in acts) + 'endfunction\n\n'
    s += 'function InitTrig_%s takes nothing returns nothing\n    set gg_trg_%s = CreateTrigger(  )\n    ' % (name, name) + event % name + '\n'
    if cond:
        s += '    call TriggerAddCondition( gg_trg_%s, Condition( function Trig_%s_Conditions ) )\n' % (name, name)
    return s + '    call TriggerAddAction( gg_trg_%s, function Trig_%s_Actions )\nendfunction\n\n' % (name, name)


TRIGS = [
    ('FireStrike', 'A000', ['call UnitDamageTargetBJ( GetTriggerUnit(), GetSpellTargetUnit(), 300.00, ATTACK_TYPE_HERO, DAMAGE_TYPE_FIRE )',
                            'call DisplayTextToForce( GetPlayersAll(), "火焰冲击！" )', 'set udg_Count = ( udg_Count + 1 )']),
    ('HolyHeal', 'AHhb', ['call SetUnitLifeBJ( GetSpellTargetUnit(), ( GetUnitStateSwap(UNIT_STATE_LIFE, GetSpellTargetUnit()) + 200.00 ) )']),
    ('Summon', 'AHwe', ['call CreateNUnitsAtLoc( 2, \'hfoo\', GetTriggerPlayer(), GetUnitLoc(GetTriggerUnit()), bj_UNIT_FACING )']),
]
J = ('globals\n    // User-defined\n    integer udg_Count = 0\n    // Generated\n'
     + ''.join('    trigger gg_trg_%s = null\n' % t[0] for t in TRIGS) + '    trigger gg_trg_Welcome = null\nendglobals\n\n'
     'function InitGlobals takes nothing returns nothing\n    set udg_Count = 0\nendfunction\n\n'
     + ''.join(trig(*t) for t in TRIGS)
     + trig('Welcome', None, ['call DisplayTextToForce( GetPlayersAll(), "TRIGSTR_004" )'],
            'call TriggerRegisterTimerEventSingle( gg_trg_%s, 1.00 )')
     + 'function InitCustomTriggers takes nothing returns nothing\n'
     + ''.join('    call InitTrig_%s(  )\n' % t for t in ['FireStrike', 'HolyHeal', 'Summon', 'Welcome']) + 'endfunction\n\n'
     'function main takes nothing returns nothing\n    call InitBlizzard(  )\n    call InitGlobals(  )\n'
     '    call InitCustomTriggers(  )\nendfunction\n\n'
     'function config takes nothing returns nothing\n    call SetMapName( "TRIGSTR_005" )\n    call SetPlayers( 1 )\n'
     '    call DefineStartLocation( 0, 0.0, 0.0 )\nendfunction\n').replace('\n', '\r\n').encode()

WTS = ''.join('STRING %d\r\n{\r\n%s\r\n}\r\n\r\n' % (i + 1, s) for i, s in enumerate(
    ['火焰冲击', '火焰冲击 - [|cffffcc00等级 1|r]', '向目标投掷火焰冲击，造成 300 点伤害。', '欢迎来到测试地图', '测试地图'])).encode()


def w3a():
    """技能物编：版本 2，0 个原有物体，1 个自定义 A000（基于 AHtb）"""
    mods = [(b'anam', 3, 0, 'TRIGSTR_001'), (b'atp1', 3, 1, 'TRIGSTR_002'), (b'aub1', 3, 1, 'TRIGSTR_003'),
            (b'acdn', 1, 1, 9.0), (b'amcs', 0, 1, 100), (b'Htb1', 2, 1, 300.0)]
    b = struct.pack('<iii', 2, 0, 1) + b'AHtbA000' + struct.pack('<i', len(mods))
    for fid, vt, lvl, v in mods:
        b += fid + struct.pack('<iii', vt, lvl, 1 if fid == b'Htb1' else 0)
        b += v.encode() + b'\0' if vt == 3 else struct.pack('<i' if vt == 0 else '<f', v)
        b += b'A000'
    return b


if __name__ == '__main__':
    d = os.path.dirname(os.path.abspath(__file__))
    lst = b'war3map.j\r\nwar3map.wts\r\nwar3map.w3a\r\n'
    build(os.path.join(d, 'test.w3x'), [('war3map.j', J, 'zip'), ('war3map.wts', WTS, 'zipenc'),
                                        ('war3map.w3a', w3a(), 'single'), ('(listfile)', lst, 'plain')])
    wtg = (b'WTG!' + struct.pack('<5i', 7, 0, 2, 0, 0)).ljust(256, b'\0')   # 空触发器文件，凑够 256 字节
    build(os.path.join(d, 'renamed.w3x'), [('scripts\\x.j', J, 'zip'), ('war3map.wts', WTS, 'zipenc'),
                                           ('war3map.w3a', w3a(), 'single'), ('scripts\\t.bin', wtg, 'plain')])
